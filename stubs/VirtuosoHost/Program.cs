// Stand-in for the Virtuoso server, written for this project's tests and tries: not the maker's program.
// Like the server, it loads the hosting library, hands it its native methods (NativeServer.cs), calls the
// SQL functions that the library defines and passes it HTTP requests. It reads statements from standard
// input, one a line, as an interactive SQL session would:
//   name(arg, ...)           call a function; arguments are numbers, 'strings', X'hex' binaries or NULL
//   dba on | dba off         make the session dba or not
//   http METHOD URL [BODY]   send a request to the application named by the URL's first segment, whose
//                            files are under the same path in the document root (the working directory)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using Virtuoso.Hosting.Internal;

namespace VirtuosoHost
{
    static class Program
    {
        static readonly NativeServer Server = new NativeServer();
        static readonly Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> CallFunction = MakeCaller();

        static void Main()
        {
            using (var hosting = new HostingEntry())
            {
                hosting.Startup(Server);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("--", StringComparison.Ordinal))
                        continue;
                    Console.WriteLine("SQL> " + line);
                    if (line == "dba on" || line == "dba off")
                        Server.Dba = line == "dba on";
                    else if (line.StartsWith("http ", StringComparison.Ordinal))
                        Request(hosting, line.Split(new[] { ' ' }, 4));
                    else
                        Call(line);
                }
            }
        }

        // The server calls a function through the pointer handed to Bif_define, as native code does.
        static Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr> MakeCaller()
        {
            var method = new DynamicMethod("CallFunction", typeof(IntPtr), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) }, typeof(Program).Module);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Ldarg_0);
            il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, typeof(IntPtr), new[] { typeof(IntPtr), typeof(IntPtr), typeof(IntPtr) });
            il.Emit(OpCodes.Ret);
            return (Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>)method.CreateDelegate(typeof(Func<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>));
        }

        static void Call(string statement)
        {
            int open = statement.IndexOf('(');
            int close = statement.TrimEnd(';', ' ').LastIndexOf(')');
            if (open < 1 || close < open)
            {
                Console.WriteLine("*** Error 37000: syntax error: " + statement);
                return;
            }
            string name = statement.Substring(0, open).Trim();
            IntPtr function = Server.Function(name);
            if (function == IntPtr.Zero)
            {
                Console.WriteLine("*** Error 42001: Undefined function " + name);
                return;
            }
            List<IntPtr> args = new List<IntPtr>();
            try
            {
                foreach (var arg in Arguments(statement.Substring(open + 1, close - open - 1)))
                    args.Add(Server.Box(arg));
            }
            catch (FormatException e)
            {
                Console.WriteLine("*** Error 37000: " + e.Message);
                return;
            }
            Server.Error = null;
            IntPtr result = CallFunction(function, IntPtr.Zero, IntPtr.Zero, Server.Box(args.ToArray()));
            Console.WriteLine(Server.Error != null ? "*** Error " + Server.Error : Show(Server.Unbox(result)));
        }

        static List<object> Arguments(string text)
        {
            var values = new List<object>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == ' ' || c == ',')
                {
                    i++;
                }
                else if (c == '\'' || ((c == 'X' || c == 'x') && i + 1 < text.Length && text[i + 1] == '\''))
                {
                    var quoted = new StringBuilder();
                    for (i += c == '\'' ? 1 : 2; ; i++)
                    {
                        if (i >= text.Length)
                            throw new FormatException("unterminated string");
                        if (text[i] == '\'' && !(i + 1 < text.Length && text[i + 1] == '\''))
                            break;
                        if (text[i] == '\'')
                            i++;
                        quoted.Append(text[i]);
                    }
                    i++;
                    values.Add(c == '\'' ? (object)quoted.ToString() : Hex(quoted.ToString()));
                }
                else
                {
                    int end = text.IndexOf(',', i);
                    if (end < 0)
                        end = text.Length;
                    string token = text.Substring(i, end - i).Trim();
                    i = end;
                    long number;
                    if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                        values.Add(DBNull.Value);
                    else if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        values.Add(number);
                    else
                        values.Add(double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture));
                }
            }
            return values;
        }

        static byte[] Hex(string digits)
        {
            var bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(digits.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        static string Show(object value)
        {
            if (value is DBNull)
                return "NULL";
            if (value is byte[])
                return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static void Request(HostingEntry hosting, string[] words)
        {
            string method = words[1], url = words.Length > 2 ? words[2] : "/";
            byte[] body = Encoding.UTF8.GetBytes(words.Length > 3 ? words[3] : "");
            int query = url.IndexOf('?');
            string path = query < 0 ? url : url.Substring(0, query);
            string application = "/" + path.Split('/')[1];
            string root = Directory.GetCurrentDirectory();
            // REMOTE_ADDR, SERVER_ADDR, SERVER_PORT and Host are fixed values and PATH_INFO is
            // always empty, whereas a real server fills them from the actual connection and URL.
            var serverVars = new NameValueCollection
            {
                { "REQUEST_METHOD", method }, { "SCRIPT_NAME", path }, { "QUERY_STRING", query < 0 ? "" : url.Substring(query + 1) },
                { "REQUEST_URI", url }, { "SERVER_PROTOCOL", "HTTP/1.1" }, { "REMOTE_ADDR", "127.0.0.1" }, { "SERVER_ADDR", "127.0.0.1" },
                { "SERVER_PORT", "8890" }, { "PATH_INFO", "" }, { "PATH_TRANSLATED", root + path }, { "DOCUMENT_ROOT", root },
                { "__VIRT_APP_LPATH", application }, { "__VIRT_APP_PPATH", application },
            };
            var headers = new WebHeaderCollection { { "Host", "localhost:8890" } };
            if (body.Length > 0)
            {
                // A body always gets the form content type here, unlike a real server, which
                // passes on the client's own headers.
                headers.Add("Content-Type", "application/x-www-form-urlencoded");
                headers.Add("Content-Length", body.Length.ToString(CultureInfo.InvariantCulture));
            }
            string statusLine;
            WebHeaderCollection responseHeaders;
            object content = Server.Unbox(hosting.HandleRequest(method + " " + url + " HTTP/1.1", headers, serverVars, body, out statusLine, out responseHeaders));
            Console.WriteLine(statusLine);
            foreach (string name in responseHeaders)
                Console.WriteLine(name + ": " + responseHeaders[name]);
            Console.WriteLine();
            Console.WriteLine(content as string ?? Encoding.UTF8.GetString((byte[])content));
        }
    }
}
