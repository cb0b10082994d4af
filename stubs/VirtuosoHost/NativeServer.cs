// Stand-in for the Virtuoso server's native side, written for this project's tests and tries: not the
// maker's code. It keeps the values that the hosting library boxes, the table of built-in functions,
// the session's dba flag and the last SQL error, and prints the server log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Virtuoso.Hosting.Internal;

namespace VirtuosoHost
{
    sealed class NativeServer : MarshalByRefObject, INativeMethods
    {
        readonly Dictionary<IntPtr, object> _boxes = new Dictionary<IntPtr, object>();
        readonly Dictionary<string, IntPtr> _functions = new Dictionary<string, IntPtr>();
        long _lastBox;

        /// <summary>Whether the session is dba.</summary>
        public bool Dba = true;

        /// <summary>The SQL error that the last call reported, if any.</summary>
        public string Error;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public object Unbox(IntPtr box)
        {
            lock (_boxes)
                return _boxes[box];
        }

        public IntPtr Box(object value)
        {
            lock (_boxes)
            {
                var box = new IntPtr(++_lastBox);
                _boxes[box] = value;
                return box;
            }
        }

        public IntPtr Function(string name)
        {
            IntPtr function;
            lock (_functions)
                return _functions.TryGetValue(name, out function) ? function : IntPtr.Zero;
        }

        public void Server_logmsg(LogLevel level, string format, params object[] args)
        {
            Console.WriteLine("[{0}] {1}", level, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public void Sqlr_new_error(string code, string msg)
        {
            Error = code + ": " + msg;
        }

        public int Box_elements(IntPtr box) { return ((IntPtr[])Unbox(box)).Length; }
        public IntPtr Box_array(IntPtr[] elems) { return Box(elems.Clone()); }
        public IntPtr Box_db_null() { return Box(DBNull.Value); }
        public IntPtr Box_string(string arg) { return Box(arg); }
        public IntPtr Box_binary(byte[] arg) { return Box(arg.Clone()); }
        public IntPtr Box_num(long arg) { return Box(arg); }
        public IntPtr Box_double(double arg) { return Box(arg); }

        public void Bif_define(IntPtr name, IntPtr func, Type type)
        {
            lock (_functions)
            {
                if (func == IntPtr.Zero)
                    _functions.Remove(Marshal.PtrToStringAnsi(name));
                else
                    _functions[Marshal.PtrToStringAnsi(name)] = func;
            }
        }

        public void Bif_check_dba(IntPtr qst, IntPtr name)
        {
            if (!Dba)
                throw new UnauthorizedAccessException(string.Format("Function {0} restricted to dba group.", Marshal.PtrToStringAnsi(name)));
        }

        object Arg(IntPtr args, int arg, IntPtr name)
        {
            var elements = (IntPtr[])Unbox(args);
            if (arg >= elements.Length)
                throw new ArgumentException(string.Format("Function {0} needs at least {1} arguments.", Marshal.PtrToStringAnsi(name), arg + 1));
            return Unbox(elements[arg]);
        }

        static Exception NotA(string kind, int arg, IntPtr name)
        {
            return new ArgumentException(string.Format("Function {0} needs {1} as argument {2}.", Marshal.PtrToStringAnsi(name), kind, arg + 1));
        }

        public bool Bif_is_null_arg(IntPtr qst, IntPtr args, int arg, IntPtr name)
        {
            return Arg(args, arg, name) is DBNull;
        }

        public long Bif_long_arg(IntPtr qst, IntPtr args, int arg, IntPtr name)
        {
            var value = Arg(args, arg, name);
            if (value is long || value is double)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            throw NotA("an integer", arg, name);
        }

        public double Bif_double_arg(IntPtr qst, IntPtr args, int arg, IntPtr name)
        {
            var value = Arg(args, arg, name);
            if (value is long || value is double)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            throw NotA("a number", arg, name);
        }

        public string Bif_string_arg(IntPtr qst, IntPtr args, int arg, IntPtr name)
        {
            var value = Arg(args, arg, name) as string;
            if (value == null)
                throw NotA("a string", arg, name);
            return value;
        }

        public byte[] Bif_binary_arg(IntPtr qst, IntPtr args, int arg, IntPtr name)
        {
            var value = Arg(args, arg, name);
            if (value is string)
                return Encoding.UTF8.GetBytes((string)value);
            if (value is byte[])
                return (byte[])value;
            throw NotA("a binary string", arg, name);
        }

        MemoryStream Session(IntPtr ses) { return (MemoryStream)Unbox(ses); }
        public IntPtr Strses_allocate() { return Box(new MemoryStream()); }
        public void Strses_free(IntPtr ses) { lock (_boxes) _boxes.Remove(ses); }
        public void Strses_flush(IntPtr ses) { }
        public long Strses_length(IntPtr ses) { return Session(ses).Length; }
        public IntPtr Strses_string(IntPtr ses) { return Box(Session(ses).ToArray()); }
        public void Strses_read(IntPtr ses, byte[] data, int offset, int length) { Array.Copy(Session(ses).ToArray(), 0, data, offset, length); }
        public void Strses_write(IntPtr ses, byte[] data, int offset, int length) { Session(ses).Write(data, offset, length); }
    }
}
