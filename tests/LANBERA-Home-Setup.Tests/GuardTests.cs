using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace DeviceSetup.Tests
{
    /// <summary>TV Box Guard (IocScanner.RunAudit) on a copy of the G2 sample box: the scan job and the rules' branches.</summary>
    [Collection("IocScanner")]
    public class GuardTests : IDisposable
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        const string Address = "10.0.0.2:5555";
        static readonly byte[] EmptyZip = { 0x50, 0x4b, 0x05, 0x06, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        readonly string box, logs;
        readonly List<string> log = new List<string>();

        public GuardTests()
        {
            Localizer.CurrentLanguage = "en";
            logs = Run.NewHome();
            box = Run.Box(logs, "g2");
            Adb("connect " + Address);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LANBERA_TVBOX", null);
            Directory.Delete(logs, true);
        }

        [Fact]
        public void ScanJobListsPackagesAndHashesAndFindsNothingOnTheG2()
        {
            string report;
            Assert.True(0 == Run.Program(logs, out report, null, "--scan", "10.0.0.2"), report);
            Run.Reports("TV Box Guard 1.0.4 · ", report);
            Assert.Matches(@"(?m)^Packages: [1-9][0-9]*; hashes computed: [1-9][0-9]*; matches: 0; skipped checks: 0\.\r?$", report);
            Run.Reports(Localizer.GetMessage("Guard.None"), report);
        }

        [Fact]
        public void CancelledScanSaysSoAndStops()
        {
            var cancel = new CancellationTokenSource();
            Assert.Throws<OperationCanceledException>(() => IocScanner.RunAudit(Run.AdbExe, Address, logs, log.Add, cancel.Token, false, null, null, stage => cancel.Cancel()));
            Assert.Equal(Localizer.GetMessage("Guard.Cancelled"), log.Last());
        }

        [Fact]
        public void SignedCachedXcpeHitIsRemovedForUser0()
        {
            byte[] apk = Encoding.ASCII.GetBytes("xcpe sample");
            AddPackage("com.example.xcpe", apk);
            string removed = null;
            string result = Audit(Rules("package\tcom.example.xcpe\tXCPE\ttest\nsha256\t" + Sha256(apk) + "\tXCPE\ttest\n"), true, r => removed = r);
            Assert.Contains("TV Box Guard 1.0.4 · 2026120101 · " + Address, log);
            Assert.Equal(Localizer.GetMessage("Guard.RemovedXcpe") + " com.example.xcpe", removed);
            Assert.StartsWith(removed, result);
            Assert.DoesNotContain("package:com.example.xcpe", Adb("shell pm list packages --user 0"));
        }

        [Fact]
        public void HitOfAnotherCategoryBlocksTheInstall()
        {
            byte[] apk = Encoding.ASCII.GetBytes("other sample");
            AddPackage("com.example.other", apk);
            var error = Assert.Throws<BlockedAccessException>(() => Audit(Rules("sha256\t" + Sha256(apk) + "\tAndroid.Vo1d\ttest\n"), true, null));
            Assert.StartsWith(Localizer.GetMessage("Guard.Blocked") + " Android.Vo1d", error.Message);
            Assert.Contains("https://devicevendor.example/tv-box-guard/uk.html", error.Message);
            Assert.Contains("package:com.example.other", Adb("shell pm list packages --user 0"));
        }

        [Fact]
        public void DemoSampleIsReportedButNeitherRemovedNorBlocked()
        {
            AddPackage("example.tvboxguard.demo", EmptyZip);
            string result = Audit(null, true, null);
            Assert.Equal(Localizer.GetMessage("Guard.Hits") + " 2.", result);
            Assert.Contains("XCPE demo sample. A safe test package with no executable code.", log);
            Assert.Contains(log, line => line.StartsWith("[DEMO / XCPE] sha256 " + Sha256(EmptyZip)));
            Assert.Contains("package:example.tvboxguard.demo", Adb("shell pm list packages --user 0"));
        }

        [Fact]
        public void TamperedCachedDatabaseIsNotUsed()
        {
            byte[] apk = Encoding.ASCII.GetBytes("xcpe sample");
            AddPackage("com.example.xcpe", apk);
            byte[] rules = Rules("package\tcom.example.xcpe\tXCPE\ttest\nsha256\t" + Sha256(apk) + "\tXCPE\ttest\n");
            rules[rules.Length - 2] ^= 1;
            Assert.Equal(Localizer.GetMessage("Guard.None"), Audit(rules, true, null));
            Assert.Contains("TV Box Guard 1.0.4 · 2026110401 · " + Address, log);
            Assert.Contains("package:com.example.xcpe", Adb("shell pm list packages --user 0"));
        }

        /// <summary>The install's check (a profile of this box, removal allowed) or the plain scan, with the given cached database.</summary>
        string Audit(byte[] cached, bool install, Action<string> onRemoved)
        {
            FieldInfo cachePath = typeof(IocScanner).GetField("cachePath", Static);
            object old = cachePath.GetValue(null);
            string path = Path.Combine(logs, "current.tzg");
            if (cached != null) File.WriteAllBytes(path, cached);
            cachePath.SetValue(null, path);
            try
            {
                DeviceProfile profile = install ? new DeviceProfile { Fingerprint = Adb("shell getprop ro.build.fingerprint").Trim(), Serial = Adb("shell getprop ro.serialno").Trim(), User = 0 } : null;
                return IocScanner.RunAudit(Run.AdbExe, Address, logs, log.Add, CancellationToken.None, false, profile, onRemoved, null, install);
            }
            finally { cachePath.SetValue(null, old); }
        }

        /// <summary>A database newer than the embedded one, signed with the stubs key.</summary>
        static byte[] Rules(string tsv)
        {
            var info = new ProcessStartInfo("sh", "\"" + Path.Combine(Run.Repo, "stubs", "guard", "sign-rules.sh") + "\" 2026120101") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            using (var output = new MemoryStream())
            {
                p.StandardInput.Write(tsv);
                p.StandardInput.Close();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output.ToArray();
            }
        }

        void AddPackage(string name, byte[] apk)
        {
            string path = "/data/app/~~test/" + name + "-1/base.apk";
            Directory.CreateDirectory(Path.GetDirectoryName(box + "/fs" + path));
            File.WriteAllBytes(box + "/fs" + path, apk);
            File.AppendAllText(Path.Combine(box, "box.ini"), "[package " + name + "]\npath=" + path + "\nversionCode=1\nuid=10200\n");
        }

        static string Adb(string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + Run.AdbExe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info)) { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output; }
        }

        static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
