using System;
using System.Security;

namespace Virtuoso.Hosting.Internal
{
    /// <summary>
    /// Log severity levels (matching C api)
    /// </summary>
    public enum LogLevel : int
    {
        Emergency,
        Alert,
        Critical,
        Error,
        Warning,
        Notice,
        Info,
        Debug
    }

    /// <summary>
    /// Internal interaction interface.
    /// </summary>
    [SecurityCritical]
    public interface INativeMethods
    {
        /// <summary>
        /// Log a server message
        /// </summary>
        void Server_logmsg(LogLevel level, string format, params object[] args);

        // new error
        void Sqlr_new_error(string code, string msg);

        // get the number of elements in an array
        int Box_elements(IntPtr box);
        // make an array of elements
        // does not deep copy elements
        IntPtr Box_array(IntPtr[] elems);
        // make a db null value
        IntPtr Box_db_null();
        // make a string value
        IntPtr Box_string(string arg);
        // make a binary value
        IntPtr Box_binary(byte[] arg);
        // make a numeric value
        IntPtr Box_num(long arg);
        // make a double
        IntPtr Box_double(double arg);

        // define a built-in function
        void Bif_define(IntPtr name, IntPtr func, Type type);
        // assert that the caller has administrator privileges
        void Bif_check_dba(IntPtr qst, IntPtr name);
        // is the argument at a given offset null?
        bool Bif_is_null_arg(IntPtr qst, IntPtr args, int arg, IntPtr name);
        // get the argument at a given offset as a long value
        long Bif_long_arg(IntPtr qst, IntPtr args, int arg, IntPtr name);
        // get the argument at a given offset as a double value
        double Bif_double_arg(IntPtr qst, IntPtr args, int arg, IntPtr name);
        // get the argument at a given offset as a string value
        string Bif_string_arg(IntPtr qst, IntPtr args, int arg, IntPtr name);
        // get the argument at a given offset as a binary value
        byte[] Bif_binary_arg(IntPtr qst, IntPtr args, int arg, IntPtr name);

        // allocate a string session for stream I/O
        IntPtr Strses_allocate();
        // free a string session
        void Strses_free(IntPtr ses);
        // flush pending output on a string session
        void Strses_flush(IntPtr ses);
        // get the length of data in a string session
        long Strses_length(IntPtr ses);
        // read the content of a string session into a blob
        IntPtr Strses_string(IntPtr ses);
        // read the content of a string session into a byte[]
        void Strses_read(IntPtr ses, byte[] data, int offset, int length);
        // write some data into a string session
        void Strses_write(IntPtr ses, byte[] data, int offset, int length);
    }
}
