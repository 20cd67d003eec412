using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs PelveTor.exe under Mono with real arguments, as a user starts it, and returns its exit
    /// code and the lines it printed. The environment (LD_LIBRARY_PATH with the stand-ins,
    /// LD_PRELOAD with the modem-lines shim) is the test run's own unless overridden.
    /// </summary>
    static class ProgramRunner
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static string Data(string name)
        {
            return Path.Combine(BaseDirectory, "data", name);
        }

        /// <summary>The checkout's stubs/out folder, found above the test output.</summary>
        public static string StubsOut
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(BaseDirectory);
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return Path.Combine(dir.FullName, "stubs", "out");
            }
        }

        public static Tuple<int, string[]> Run(Dictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDirectory, "PelveTor.exe") + "\" " + String.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            if (environment != null)
                foreach (KeyValuePair<string, string> variable in environment)
                    start.EnvironmentVariables[variable.Key] = variable.Value;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output.Replace("\r", "").TrimEnd('\n').Split('\n'));
            }
        }

        public static Tuple<int, string[]> Run(params string[] args)
        {
            return Run(null, args);
        }
    }
}
