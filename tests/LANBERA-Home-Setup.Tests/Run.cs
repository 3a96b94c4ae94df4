using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceSetup.Tests
{
    /// <summary>Runs the built program headless as a user does: mono LANBERA-Home-Setup.exe MODE ... --report FILE.</summary>
    internal static class Run
    {
        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "lanbera-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        /// <summary>The program's data folder for a HOME (LocalApplicationData under Mono).</summary>
        public static string DataRoot(string home)
        {
            return Path.Combine(home, ".local", "share", "LANBERA", "HomeSetup");
        }

        public static int Program(string home, out string report, string stdin, params string[] args)
        {
            string exe = typeof(AdbController).Assembly.Location;
            string reportPath = Path.Combine(home, "report.txt");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")) + " --report \"" + reportPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin != null,
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            info.EnvironmentVariables["LANG"] = "en_US.UTF-8";
            using (Process process = System.Diagnostics.Process.Start(info))
            {
                if (stdin != null) { process.StandardInput.WriteLine(stdin); process.StandardInput.Close(); }
                if (!process.WaitForExit(600000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                report = File.Exists(reportPath) ? File.ReadAllText(reportPath) : "";
                return process.ExitCode;
            }
        }
    }
}
