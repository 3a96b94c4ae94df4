using System;
using System.IO;
using System.Linq;

namespace DeviceSetup
{
    public sealed partial class AdbController
    {
        private async System.Threading.Tasks.Task InstallAndResolveActionAsync(string package, string action, string activity, string failureMessage)
        {
            await this.InstallApkAsync(Enumerable.Single<ApkInfo>(this.kit.Manifest.components, (ApkInfo apk) => apk.packageName == package));
            string[] source = (await this.RunAdbAsync(new string[]
            {
                "cmd",
                "package",
                "resolve-activity",
                "--user",
                "0",
                "-a",
                action,
                "-n",
                package + "/." + activity
            })).Split(new char[]
            {
                '\n'
            });
            string[] lines = Enumerable.ToArray<string>(Enumerable.Select<string, string>(source, AdbController.TrimLine));
            if (Enumerable.Contains<string>(lines, "name=" + package + "." + activity) && Enumerable.Contains<string>(lines, "packageName=" + package))
            {
                if (Enumerable.Any<string>(lines, AdbController.IsExportedEnabled))
                {
                    return;
                }
            }
            throw new IOException(Localizer.GetMessage(failureMessage));
        }

        private async System.Threading.Tasks.Task WaitForRemoteBindingAsync(DeviceProfile config)
        {
            await this.AllowAppOpAsync("info.lanbera.home", "SYSTEM_ALERT_WINDOW");
            await this.AllowAppOpAsync("info.lanbera.g2svision", "SYSTEM_ALERT_WINDOW");
            await this.RunAdbAsync(new string[]
            {
                "appops",
                "write-settings"
            });
            await this.EnableAccessibilityAsync(config, true, true);
            for (int attempt = 0; attempt < 15; attempt++)
            {
                string status = await this.CallHandoverAsync("desktop-status", new string[0]);
                if (AdbController.ExtractField(status, "remoteBound") == "true")
                {
                    return;
                }
                await System.Threading.Tasks.Task.Delay(1000);
            }
            throw new IOException(Localizer.GetMessage("Android не привязал службы пульта. Проверьте специальные возможности и повторите установку."));
        }

        internal async System.Threading.Tasks.Task ConfigureRemotePanelsAsync()
        {
            await this.InstallAndResolveActionAsync("info.lanbera.g2svision", "info.lanbera.g2svision.TOGGLE_PANEL", "MoviePanelEntryActivity", "Ugoos.VisionPanel");
            await this.AllowAppOpAsync("info.lanbera.g2svision", "SYSTEM_ALERT_WINDOW");
            await this.InstallAndResolveActionAsync("ua.tvsearch.app", "ua.tvsearch.app.action.START_VOICE", "MainActivity", "Ugoos.Stesh");
            await this.RunAdbAsync(new string[]
            {
                "appops",
                "write-settings"
            });
        }

        private async System.Threading.Tasks.Task CaptureBaseSnapshotAsync(DeviceProfile config, string homeScreen)
        {
            string directory = Path.GetDirectoryName(this.GetStateFilePath(config));
            Directory.CreateDirectory(directory);
            string snapshotPath = Path.Combine(directory, "ugoos-base-before.json");
            if (File.Exists(snapshotPath))
            {
                RecoveryJournal saved = RecoveryJournal.Load(snapshotPath);
                saved.Snapshot.RequireSameDevice(config);
                if (saved.Snapshot.UgoosAtv != config.UgoosAtv)
                {
                    throw new IOException(Localizer.GetMessage("Ugoos.BaseUnknown"));
                }
                return;
            }
            else
            {
                config.Home = homeScreen;
                RecoveryJournal journal = new RecoveryJournal();
                journal.Snapshot = config;
                journal.Phase = "ugoos-base-snapshot";
                journal.StartedUtc = DateTime.UtcNow.ToString("o");
                journal.PreviousServices = (await this.RunAdbAsync(new string[]
                {
                    "settings",
                    "--user",
                    "0",
                    "get",
                    "secure",
                    "enabled_accessibility_services"
                })).Trim();
                journal.Save(snapshotPath);
            }
        }
    }
}
