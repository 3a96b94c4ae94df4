using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DeviceSetup.Tests
{
    /// <summary>The headless box jobs, each against a copy of a sample box (stubs/boxes) that the kit's stand-in adb.exe serves.</summary>
    public class BoxJobsTests
    {
        const string G2 = "10.0.0.2", Sk4 = "10.0.0.3", W2 = "10.0.0.4:5555";
        readonly string home = Run.NewHome();

        public BoxJobsTests() { Localizer.CurrentLanguage = "en"; }

        string Box(string name, Func<string, string> edit = null) { return Run.Box(home, name, edit); }

        string Job(int exit, params string[] args)
        {
            string report;
            Assert.True(exit == Run.Program(home, out report, null, args), report);
            return report;
        }

        /// <summary>The journal that the G2's earlier install on this PC left: the stock launcher, default state, setup default.</summary>
        void G2Journal(string serial)
        {
            var box = new DeviceProfile { Brand = "RockTek", Model = "RT-G2", Product = "SEI804RT", Hardware = "YYJ", Serial = "RTG2A1B2C3D4", Sdk = 34 };
            var snapshot = new DeviceProfile { Brand = "RockTek", Model = "RT-G2", Product = "SEI804RT", Hardware = "YYJ", Serial = serial, Sdk = 34, Home = "com.google.android.apps.tv.launcherx/.home.HomeActivity" };
            new RecoveryJournal { Snapshot = snapshot, Phase = "confirmed", Endpoint = G2 + ":5555", StartedUtc = "2026-03-01T10:00:00Z" }
                .Save(new AdbController(null, null, Run.DataRoot(home), null, null).GetStateFilePath(box));
        }

        [Fact]
        public void SelfTestVerifiesTheKit()
        {
            Run.Reports("SELF-TEST PASS", Job(0, "--self-test"));
        }

        [Fact]
        public void DiagnoseNamesTheBox()
        {
            Box("g2");
            Run.Reports("RockTek RT-G2 / SEI804RT / YYJ / info.lanbera.home/.MainActivity", Job(0, "--diagnose", G2));
        }

        [Fact]
        public void PurchaseCheckReadsTheMacAndStopsAtTheLicenceServer()
        {
            Box("g2");
            string report = Job(1, "--check-purchase", G2);
            Run.Reports(Localizer.GetMessage("Purchase.Checking"), report);
            Run.Reports(Localizer.GetMessage("Purchase.Unavailable"), report);
        }

        [Fact]
        public void InstallOnTheUsbBoxStopsAtTheLicenceServerBeforeTouchingTheBox()
        {
            string box = Box("w2");
            string report = Job(1, "--install", W2, "--accept-risk=" + RiskNotice.Version);
            Run.Reports(Localizer.GetMessage("Purchase.Checking"), report);
            Run.Reports(Localizer.GetMessage("Purchase.Unavailable"), report);
            Assert.DoesNotContain("lanbera", File.ReadAllText(Path.Combine(box, "box.ini")));
        }

        [Fact]
        public void UsbBoxWithRootAdbdStaysOnTheShellUserAcrossDeviceChecks()
        {
            Box("w2");
            var adb = new AdbClient(Run.AdbExe);
            adb.ConnectAsync(W2, line => { }).GetAwaiter().GetResult();
            var controller = new AdbController(adb, null, Run.DataRoot(home), line => { }, null);
            for (int check = 0; check < 3; check++)
            {
                Assert.True(controller.GetDeviceAsync().GetAwaiter().GetResult().IsTanixW2);
                Assert.Equal("2000", controller.RunAdbAsync("id", "-u").GetAwaiter().GetResult());
            }
        }

        [Fact]
        public void ReportKeepsTheSerialOfAnUnpluggedUsbBoxOut()
        {
            Box("w2", ini => ini.Replace("usb=1", "usb=0"));
            var diag = new DiagnosticsReporter(Path.Combine(home, "diagnostic.json"));
            var adb = new AdbClient(Run.AdbExe) { Serial = "W2A1B2C3D4E5", CommandCompleted = diag.LogCommand };
            Assert.ThrowsAny<IOException>(() => adb.RunAsync(5000, "get-state").GetAwaiter().GetResult());
            Assert.Contains("not found", diag.SerializeLog());
            Assert.DoesNotContain("W2A1B2C3D4E5", diag.SerializeLog());
        }

        [Fact]
        public void RestoreBringsBackTheStockHomeFromTheJournal()
        {
            string box = Box("g2");
            G2Journal("RTG2A1B2C3D4");
            Run.Reports(Localizer.GetMessage("Штатный HOME восстановлен. LANBERA Home и данные приложений сохранены."), Job(0, "--restore", G2, "--accept-risk=" + RiskNotice.Version));
            Assert.Contains("home=com.google.android.apps.tv.launcherx/.home.HomeActivity", File.ReadAllText(Path.Combine(box, "box.ini")));
        }

        [Fact]
        public void RestoreEndsTheJournalWhenTheHomeAppIsGone()
        {
            Box("g2", ini => ini.Substring(0, ini.IndexOf("[package info.lanbera.home]")).Replace("=info.lanbera.home/.MainActivity", "=com.google.android.apps.tv.launcherx/.home.HomeActivity"));
            G2Journal("RTG2A1B2C3D4");
            Run.Reports(Localizer.GetMessage("Штатный HOME восстановлен. LANBERA Home и данные приложений сохранены."), Job(0, "--restore", G2, "--accept-risk=" + RiskNotice.Version));
        }

        [Fact]
        public void UsbBoxRestoreEndsTheJournalWhenTheHomeAppIsGone()
        {
            Box("w2");
            var w2 = new DeviceProfile { Brand = "Google", Model = "W2", Product = "p281", Hardware = "p281", Serial = "W2A1B2C3D4E5", Sdk = 30, Fingerprint = DeviceRules.BuildFingerprint, Home = DeviceProfile.W2StockHome, RecoveryState = -1 };
            new RecoveryJournal { Snapshot = w2, Phase = "confirmed", W2PreviousUsageMode = "default" }
                .Save(new AdbController(null, null, Run.DataRoot(home), null, null).GetStateFilePath(w2));
            Run.Reports(Localizer.GetMessage("Штатный HOME восстановлен. LANBERA Home и данные приложений сохранены."), Job(0, "--restore", W2, "--accept-risk=" + RiskNotice.Version));
        }

        [Fact]
        public void RestoreWithoutJournalSaysThereIsNone()
        {
            Box("g2");
            Run.Reports(Localizer.GetMessage("На этом ПК нет журнала данного бокса. Используйте возврат HOME в меню бокса или исходный ПК."), Job(1, "--restore", G2, "--accept-risk=" + RiskNotice.Version));
        }

        [Fact]
        public void RestoreRefusesTheJournalOfAnotherBox()
        {
            string box = Box("g2");
            G2Journal("RTG2FFFFFFFF");
            Run.Reports(Localizer.GetMessage("Это другой бокс. Журнал восстановления ему не подходит."), Job(1, "--restore", G2, "--accept-risk=" + RiskNotice.Version));
            Assert.Contains("home=info.lanbera.home/.MainActivity", File.ReadAllText(Path.Combine(box, "box.ini")));
        }

        [Fact]
        public void UgoosRestoreDisablesTheModuleAndRebootsToTheStockLauncher()
        {
            const string reader = "com.example.reader/com.example.reader.Reader$Service";
            string box = Box("sk4", ini => ini.Replace("enabled_accessibility_services=", "enabled_accessibility_services=" + reader + ":"));
            Run.Reports(Localizer.GetMessage("Ugoos.Restored"), Job(0, "--restore", Sk4, "--accept-risk=" + RiskNotice.Version));
            Assert.True(File.Exists(Path.Combine(box, "fs/data/adb/modules/lanbera_ugoos14_home/disable")));
            Assert.False(File.Exists(Path.Combine(box, "fs/system/app/LanberaUgoosHome/LanberaUgoosHome.apk")));
            Assert.Contains("home=com.uapplication.launcher/.LauncherActivity", File.ReadAllText(Path.Combine(box, "box.ini")));
            Assert.Contains("enabled_accessibility_services=" + reader + "\n", File.ReadAllText(Path.Combine(box, "box.ini")));
            string diagnostics = File.ReadAllText(Path.Combine(home, "report.txt.diagnostic.json"));
            Run.Reports("\"stdout\":\"uid=0(root)", diagnostics);
            Run.Reports("\"stdout\":\"27000", diagnostics);
            Run.Reports(Localizer.GetMessage("Ugoos.Restored"), Job(0, "--restore", Sk4, "--accept-risk=" + RiskNotice.Version));
        }

        [Fact]
        public void SearchListsTheUsbBoxByItsNetworkAddress()
        {
            Box("w2");
            var adb = new AdbClient(Run.AdbExe);
            Assert.Equal(new List<string> { W2 }, adb.GetCandidateAddressesAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void UnsupportedBoxIsRefused()
        {
            Box("g2", ini => ini.Replace("ro.product.model=RT-G2", "ro.product.model=RT-G3"));
            Run.Reports(Localizer.GetMessage("Device.Unsupported"), Job(1, "--diagnose", G2));
        }

        [Fact]
        public void ZeroPaddedAddressIsRefusedRatherThanReadAsOctal()
        {
            Box("g2", ini => ini.Replace("eth0=10.0.0.2/24", "eth0=10.0.0.8/24"));
            string report = Job(1, "--diagnose", "10.0.0.010");
            Run.Reports(Localizer.GetMessage("Укажите локальный IPv4 адрес бокса, например 192.168.1.100. Порт ADB — 5555, для X11 — 1325."), report);
            Assert.DoesNotContain("10.0.0.8", report);
        }

        [Fact]
        public void OfflineBoxIsReportedUnreachable()
        {
            Box("g2", ini => ini.Replace("power=on", "power=off"));
            Run.Reports(Localizer.GetMessage("ADB недоступен. Включите USB/сетевую отладку на боксе и проверьте IP. "), Job(1, "--diagnose", G2));
        }
    }
}
