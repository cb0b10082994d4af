using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A temporary copy of /etc/mono (machine.config and the file registry) that the
    /// programs under test see as MONO_CFG_DIR, and the runs of those programs.
    /// </summary>
    public sealed class MonoConfig : IDisposable
    {
        /// <summary>
        /// A new folder for each instance keeps tests from sharing a registry or server folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mono-cfg-" + Guid.NewGuid().ToString("N"));

        public MonoConfig()
        {
            // Programs see this copy, so registry writes made by the tests never reach /etc/mono.
            Copy("/etc/mono", Path.Combine(Root, "mono"));
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>The folder of an HKLM key in Mono's file registry (one folder a key, lower case).</summary>
        public string Key(string path)
        {
            // For example SOFTWARE\Microsoft\VisualStudio\9.0 maps to
            // Root/mono/registry/LocalMachine/software/microsoft/visualstudio/9.0.
            return Path.Combine(Root, "mono", "registry", "LocalMachine", path.ToLowerInvariant().Replace('\\', '/'));
        }

        public void CreateKey(string path, string installDir = null)
        {
            Directory.CreateDirectory(Key(path));
            if (installDir != null)
                File.WriteAllText(Path.Combine(Key(path), "values.xml"),
                    "<values><value name=\"InstallDir\" type=\"string\">" + installDir + "</value></values>");
        }

        /// <summary>More environment variables for the runs.</summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Environment = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>Runs a program under Mono with standard input closed; returns its exit code and output.</summary>
        public int Run(string exe, string[] args, out string output, string input = "", string workDir = null)
        {
            var info = new ProcessStartInfo("mono", Quote(exe) + " " + string.Join(" ", Array.ConvertAll(args, Quote)))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workDir ?? AppDomain.CurrentDomain.BaseDirectory,
            };
            // This is set before the extra variables, so a test's own entry can override it.
            info.EnvironmentVariables["MONO_CFG_DIR"] = Root;
            foreach (var pair in Environment)
                info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(info))
            {
                // Closing standard input lets the program see the end of its input.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Reading stderr in the background while stdout is read to the end keeps either
                // pipe from filling and blocking the child.
                var stderr = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                // The timeout is 120000 ms, two minutes.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " did not end");
                }
                // Error output comes after all standard output, not interleaved with it.
                output += stderr.Result;
                return process.ExitCode;
            }
        }

        static string Quote(string arg)
        {
            return "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
