using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Virtuoso.Hosting.Security;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A folder laid out as a Virtuoso server's: the host's stand-in, the hosting library (beside it, or in
    /// a private GAC) and the sample extensions beside it, Env.Extension.dll in the folder that
    /// $VIRTUOSO_EXTENSIONS names, and the web application under app/ (with a page in app/sub/).
    /// </summary>
    public sealed class ServerFolder : IDisposable
    {
        /// <summary>
        /// The built host, library, extensions and WebApp pages are expected here; if one is
        /// absent, File.Copy throws and the constructor fails.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Config's Root is also the parent of the server, extensions and gac folders, so disposing
        /// Config deletes them all.
        /// </summary>
        public readonly MonoConfig Config = new MonoConfig();
        public readonly string Root;

        public ServerFolder(bool libraryInGac = false)
        {
            Root = Path.Combine(Config.Root, "server");
            var extensions = Path.Combine(Config.Root, "extensions");
            Directory.CreateDirectory(Path.Combine(Root, "app"));
            Directory.CreateDirectory(extensions);
            // These five files go beside the host. File.Copy does not overwrite, but Root lies
            // under a new GUID-named folder, so no target exists yet.
            foreach (var file in new[] { "VirtuosoHost.exe", "VirtuosoHost.exe.config", "Sample.Extension.dll", "Second.dll", "Virtuoso.Hosting.dll" })
                File.Copy(Path.Combine(Bin, file), Path.Combine(Root, file));
            // Env.Extension.dll lies only in the extensions folder, so the host can reach it only
            // through VIRTUOSO_EXTENSIONS, which is set below.
            File.Copy(Path.Combine(Bin, "Env.Extension.dll"), Path.Combine(extensions, "Env.Extension.dll"));
            File.Copy(Path.Combine(Bin, "WebApp", "Default.aspx"), Path.Combine(Root, "app", "Default.aspx"));
            // File.Copy does not create folders, so sub must exist before Info.aspx is copied into
            // it.
            Directory.CreateDirectory(Path.Combine(Root, "app", "sub"));
            File.Copy(Path.Combine(Bin, "WebApp", "sub", "Info.aspx"), Path.Combine(Root, "app", "sub", "Info.aspx"));
            // MonoConfig.Run copies this dictionary into every later run's environment, so each
            // host run sees the variable.
            Config.Environment["VIRTUOSO_EXTENSIONS"] = extensions;
            if (libraryInGac)
            {
                var gac = Path.Combine(Config.Root, "gac");
                // gacutil installs the library under gac/lib instead of the system GAC. A nonzero
                // exit code fails the constructor before any test runs.
                using (var gacutil = Process.Start(new ProcessStartInfo("gacutil", "-i " + Path.Combine(Root, "Virtuoso.Hosting.dll") + " -root " + Path.Combine(gac, "lib")) { UseShellExecute = false }))
                {
                    gacutil.WaitForExit();
                    Assert.Equal(0, gacutil.ExitCode);
                }
                // With the copy beside the host deleted, the library can load only from the
                // private GAC, which MONO_GAC_PREFIX points the host's Mono at.
                File.Delete(Path.Combine(Root, "Virtuoso.Hosting.dll"));
                Config.Environment["MONO_GAC_PREFIX"] = gac;
            }
        }

        /// <summary>Runs the server on the statements; returns all it printed.</summary>
        public string Run(params string[] statements)
        {
            string output;
            // The statements go to standard input with a final newline, and the working directory
            // is Root. An exit code other than 0 fails the test before the output is read.
            Assert.Equal(0, Config.Run(Path.Combine(Root, "VirtuosoHost.exe"), new string[0], out output, string.Join("\n", statements) + "\n", Root));
            return output;
        }

        /// <summary>
        /// Runs statements, each followed by what it must print: null for nothing checked, a text
        /// ending in … for its start.
        /// </summary>
        public string RunAndExpect(params string[] statementsAndResults)
        {
            // Elements alternate between a statement and its expectation. Integer division drops
            // an odd last element: five elements give two statements.
            var statements = new string[statementsAndResults.Length / 2];
            for (int i = 0; i < statements.Length; i++)
                statements[i] = statementsAndResults[2 * i];
            // All statements run in one host process, so loaded assemblies, domains and the dba
            // flag carry from one statement to the next.
            var output = Run(statements);
            // Because the cursor is shared across statements, a repeated statement such as
            // second_hello('you') matches its next echo, not its first.
            int line = 0;
            for (int i = 0; i < statements.Length; i++)
            {
                var expected = statementsAndResults[2 * i + 1];
                // TrimEnd removes every trailing ellipsis, so LoadError filled with a type name is
                // compared only up to "net_load_assembly: ".
                if (expected != null && expected.EndsWith("…"))
                    Assert.StartsWith(expected.TrimEnd('…'), Result(output, statements[i], ref line));
                else if (expected != null)
                    Assert.Equal(expected, Result(output, statements[i], ref line));
            }
            return output;
        }

        /// <summary>What the server printed for a statement: the line after it, looked for from a line on.</summary>
        static string Result(string output, string statement, ref int from)
        {
            var lines = output.Split('\n');
            // Array.IndexOf returns -1 when the echo is not found, which makes from 0 and fails
            // the assert. On success, from points at the line after the exact "SQL> statement"
            // line.
            from = Array.IndexOf(lines, "SQL> " + statement, from) + 1;
            Assert.True(from > 0, "not run: " + statement + "\n" + output);
            return lines[from];
        }

        public void Dispose()
        {
            Config.Dispose();
        }
    }

    /// <summary>The hosting library started by the server's stand-in, with .NET extensions as SQL functions.</summary>
    public sealed class HostTests : IDisposable
    {
        /// <summary>
        /// Tests append the function's name to this prefix.
        /// </summary>
        const string Undefined = "*** Error 42001: Undefined function ";
        /// <summary>
        /// {0} takes an exception's type name. The trailing ellipsis makes RunAndExpect compare
        /// only this start, so the message after it goes unchecked.
        /// </summary>
        const string LoadError = "*** Error 42000: IL001: {0} in net_load_assembly: …";
        const string SecondName = "Second, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
        readonly ServerFolder _server = new ServerFolder();

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void StartLoadsExtensionsAndConvertsEachKind()
        {
            // One run covers integers, doubles, strings with a doubled quote, binaries written
            // X'..' and printed 0x.., NULL passing through, booleans and dates. A bad argument
            // must surface as IL001 naming the .NET exception type.
            var output = _server.RunAndExpect(
                "net_gc()", "NULL",
                "appdomain_stop()", "NULL",
                "env_domain()", "all",
                "sample_add(40, 2)", "42",
                "sample_twice(21)", "42",
                "sample_half(5)", "2.5",
                "sample_concat('it''s ', 'here')", "it's here",
                "sample_reverse(X'010203')", "0x030201",
                "sample_increment(4)", "5",
                "sample_increment(NULL)", "NULL",
                "sample_next_day(6)", "0",
                "sample_not('True')", "False",
                "sample_next_year('2020-02-29')", "02/28/2021 00:00:00",
                "sample_negate(5)", "-5",
                "sample_negate(NULL)", "NULL",
                "sample_swap(X'0100000002000000')", "0x0200000001000000",
                "sample_count(1, 'two', NULL)", "3",
                "sample_add('abc', 1)", "*** Error 42000: IL001: System.ArgumentException in sample_add: …");
            // The stub's Server_logmsg prints log messages as "[level] text", which is the line
            // matched here.
            Assert.Contains("[Info] Sample extension started in all", output);
        }

        [Fact]
        public void LoadAssemblyStartsNewExtensionsOnceInTheNamedDomain()
        {
            // Second is loaded first in the default domain all, then in other, then in $self, and
            // the greeting shows which load is current. limited_hello stays undefined. The lines
            // dba off and dba on have a null expectation, so they only run. Between them, loading
            // is expected to fail with UnauthorizedAccessException, the exception the stub's
            // Bif_check_dba throws when Dba is false.
            _server.RunAndExpect(
                "net_load_assembly('Second')", SecondName,
                "second_hello('you')", "hello you from all",
                "sample_add(1, 2)", "3",
                "limited_hello()", Undefined + "limited_hello",
                "net_load_assembly('Second', 'other')", SecondName,
                "second_hello('you')", "hello you from other",
                "net_load_assembly('Second', '$self')", SecondName,
                "second_hello('you')", "hello you from VirtuosoHost.exe",
                "dba off", null,
                "net_load_assembly('Second', 'third')", string.Format(LoadError, "System.UnauthorizedAccessException"),
                "dba on", null,
                "net_load_assembly('NoSuchAssembly')", string.Format(LoadError, "System.IO.FileNotFoundException"));
        }

        [Fact]
        public void UnloadDomainUndefinesItsFunctions()
        {
            // Once other is unloaded, Second's function is undefined, while Env.Extension's
            // function in all and net_gc still answer.
            _server.RunAndExpect(
                "net_load_assembly('Second', 'other')", SecondName,
                "second_hello('you')", "hello you from other",
                "net_unload_domain('other')", "NULL",
                "second_hello('you')", Undefined + "second_hello",
                "env_domain()", "all",
                "net_gc()", "NULL");
        }

        [Fact]
        public void DefaultTrustLevelRefusesFullyTrustedDomains()
        {
            // With the config file deleted before the run, the host starts with its default trust
            // level. The expectations show that all is then refused, so env_domain is undefined
            // and loading into all raises SecurityException, while $self still loads.
            File.Delete(Path.Combine(_server.Root, "VirtuosoHost.exe.config"));
            var output = _server.RunAndExpect(
                "env_domain()", Undefined + "env_domain",
                "net_load_assembly('Second')", string.Format(LoadError, "System.Security.SecurityException"),
                "net_load_assembly('Second', '$self')", SecondName,
                "second_hello('you')", "hello you from VirtuosoHost.exe");
            Assert.Contains("[Error] Unable to start the .NET hosting: The application domain 'all' would receive full trust.", output);
        }

        /// <summary>The context a binder's dynamic object makes for a call: the function's name and its arguments.</summary>
        public sealed class Call
        {
            /// <summary>
            /// Nothing is stored: the functions in the test return a fixed value and never read
            /// their Call.
            /// </summary>
            public Call(string name, object[] arguments)
            {
            }
        }

        [Fact]
        public void DynamicObjectsOfTwoBindersCallEachItsOwnFunction()
        {
            // The internal generic FunctionBinder`2 (two type parameters) is reached by reflection
            // and closed over Call and object.
            var binderType = typeof(HostSecurity).Assembly.GetType("Virtuoso.Hosting.Internal.FunctionBinder`2").MakeGenericType(typeof(Call), typeof(object));
            var objects = new List<object>();
            foreach (var result in new[] { "first", "second" })
            {
                // The argument array holds a single null, which is passed as the constructor's
                // only argument.
                var binder = Activator.CreateInstance(binderType, new object[] { null });
                // The cast assumes the private _dict field has this exact dictionary type. Each
                // foreach iteration captures its own result, so the first binder's lambda returns
                // "first" and the second's returns "second".
                var functions = (Dictionary<string, Func<Call, object>>)binderType.GetField("_dict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(binder);
                functions.Add("name", call => result);
                objects.Add(binderType.GetMethod("CreateDynamicInstance", Type.EmptyTypes).Invoke(binder, null));
            }

            var results = new List<object>();
            // Each dynamic call goes through its own object's binder. The expected order "first",
            // "second" shows the two objects share no dictionary and no cached binding.
            foreach (dynamic binderObject in objects)
                results.Add(binderObject.name());
            Assert.Equal(new object[] { "first", "second" }, results);
        }
    }
}
