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

        public static readonly string Repo = FindRepo();

        /// <summary>The kit's stand-in adb.exe, extracted once by the program's own PayloadInstaller.</summary>
        public static readonly string AdbExe = PayloadInstaller.Install(NewHome()).ResolvePayloadPath("adb/adb.exe");

        static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "boxes"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Copies a sample box (cp -a keeps its /sys symlinks) into home and plugs it in: LANBERA_TVBOX names it.</summary>
        public static string Box(string home, string name, Func<string, string> edit = null)
        {
            string box = Path.Combine(home, "box");
            System.Diagnostics.Process.Start("cp", "-a \"" + Path.Combine(Repo, "stubs", "boxes", name) + "\" \"" + box + "\"").WaitForExit();
            if (edit != null) File.WriteAllText(Path.Combine(box, "box.ini"), edit(File.ReadAllText(Path.Combine(box, "box.ini"))));
            Environment.SetEnvironmentVariable("LANBERA_TVBOX", box);
            return box;
        }

        /// <summary>The program's data folder for a HOME (LocalApplicationData under Mono).</summary>
        public static string DataRoot(string home)
        {
            return Path.Combine(home, ".local", "share", "LANBERA", "HomeSetup");
        }

        /// <summary>Assert.Contains for a report, with the whole report in the failure message.</summary>
        public static void Reports(string expected, string report)
        {
            Assert.True(report.Contains(expected), "Expected: " + expected + "\nReport:\n" + report);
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
