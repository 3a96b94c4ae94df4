/*
 * Switches a device from the Ugoos14 Home module back to its stock launcher, and adds a network
 * repair step for X11 or Ugoos14 profiles. Removal runs as one fixed sequence: make the stock home
 * active, save the screensaver choice and preferences, and remove any Home app update installed
 * over the system copy. Only then are the module directories disabled and the remote-keys
 * accessibility service dropped, followed by a reboot and post-checks. Any step whose device reply
 * does not match aborts the rest with an IOException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceSetup
{
 public sealed partial class AdbController
 {
  private async Task RemoveUgoosModuleAsync(DeviceProfile profile)
  {
   await VerifyUgoos14Async(profile, false);
   VerifyBaseSnapshot(profile);
   await RestoreStockLauncherAsync(profile);
   // The serial is captured before any device change because the final reboot reconnects by it. A
   // missing client or serial stops the removal before anything is altered.
   AdbClient client = adb as AdbClient;
   if (client == null || string.IsNullOrEmpty(client.Serial))
   {
    throw new IOException("Missing ADB endpoint");
   }
   // Touches "disable" in both the installed and the pending-update module directory, skipping
   // whichever is absent; a failed touch exits 1.
   string disableModules = "for d in /data/adb/modules/lanbera_ugoos14_home /data/adb/modules_update/lanbera_ugoos14_home; do if [ -d \"$d\" ]; then touch \"$d/disable\" || exit 1; fi; done";
   string setHomeResult = await RunAdbAsync(new string[]
   {
    "pm",
    "set-home-activity",
    "--user",
    "0",
    profile.StockHome
   });
   if (setHomeResult.Trim() != "Success")
   {
    throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
   }
   string homeSetting = await StartHomeActivityAsync(profile.StockHome);
   if (!homeSetting.Contains("Status: ok"))
   {
    throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
   }
   if (await IsHomeInstalledAsync())
   {
    string packageDump = await RunAdbAsync(new string[]
    {
     "dumpsys",
     "package",
     "info.lanbera.home"
    });
    Match versionMatch = Regex.Match(packageDump, "\\bversionCode=(\\d+)\\b");
    if (!versionMatch.Success)
    {
     throw new IOException("Missing Ugoos14 Home version");
    }
    // Only versionCode 214 or higher is asked to archive the screensaver choice, and a reply whose
    // dream field is not "saved" aborts the removal.
    if (ParseDeviceInt(versionMatch.Groups[1].Value) >= 214)
    {
     string result = await CallHandoverAsync("tox-screensaver-archive", new string[0]);
     if (ExtractField(result, "dream") != "saved")
     {
      throw new IOException("Unable to preserve Ugoos14 screensaver choice");
     }
    }
   }
   await BackupPrefsAsync();
   await RestoreScreensaverAsync();
   string homePath = !await IsHomeInstalledAsync() ? "" : (await RunAdbAsync(new string[]
   {
    "pm",
    "path",
    "--user",
    "0",
    "info.lanbera.home"
   })).Trim();
   // A package path under /data/app/ is taken as an update layered over the system copy, which
   // must be stripped before the module goes.
   if (homePath.StartsWith("package:/data/app/"))
   {
    await VerifyInstalledHomeSignerAsync();
    // Under root, rejects symlinks, requires a root-owned vault holding a non-empty pending.tar,
    // then writes and syncs a rollback marker before the update is removed.
    await adb.RunAsync(15000, new string[]
    {
     "shell",
     "su -c 'set -eu; umask 077; vault=/data/adb/lanbera-home-user0; app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; test ! -L $vault; mkdir -p $vault; test -d $vault; test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; test ! -L $archive; test ! -L $ready; test -s $archive; test ! -L $vault/rollback-update-removal; touch $vault/rollback-update-removal; sync'"
    });
    // An uninstall failure is held, not thrown. The path check below decides the outcome, and the
    // held error becomes its inner exception.
    Exception removalError = null;
    try
    {
     await adb.RunAsync(60000, new string[]
     {
      "shell",
      "pm",
      "uninstall-system-updates",
      "info.lanbera.home"
     });
    }
    catch (IOException ex)
    {
     removalError = ex;
    }
    string systemPath = await RunAdbAsync(new string[]
    {
     "pm",
     "path",
     "--user",
     "0",
     "info.lanbera.home"
    });
    if (systemPath.Trim() != "package:/system/app/LanberaUgoosHome/LanberaUgoosHome.apk")
    {
     throw new IOException("Could not remove Ugoos14 Home app update; module remains active", removalError);
    }
   }
   // Runs only after any update removal has been confirmed, so a failed removal leaves the module
   // active.
   await adb.RunAsync(15000, new string[]
   {
    "shell",
    "su -c '" + disableModules + "'"
   });
   string[] services = (await RunAdbAsync(new string[]
   {
    "settings",
    "--user",
    "0",
    "get",
    "secure",
    "enabled_accessibility_services"
   })).Trim().Split(new char[]
   {
    ':'
   });
   if (services.Contains("info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService"))
   {
    // For example, "a/B:info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService" keeps
    // whatever IsNonRemoteKeysService accepts, such as "a/B". An empty result deletes the setting
    // instead of storing an empty string.
    string remaining = string.Join(":", services.Where(IsNonRemoteKeysService));
    if (remaining.Length == 0)
    {
     await RunAdbAsync(new string[]
     {
      "settings",
      "--user",
      "0",
      "delete",
      "secure",
      "enabled_accessibility_services"
     });
    }
    else
    {
     // Uses shell single-quote escaping, so a'b is passed as 'a'\''b'.
     await RunAdbAsync(new string[]
     {
      "settings",
      "--user",
      "0",
      "put",
      "secure",
      "enabled_accessibility_services",
      "'" + remaining.Replace("'", "'\\''") + "'"
     });
    }
   }
   await RebootAndReconnectAsync(profile, client.Serial);
   await ConfirmStockHomeAsync(profile);
   await RestorePlayStoreAsync(profile);
   await EnableAutomaticTimeAsync();
   logger(profile.UgoosLabel + " · " + Localizer.GetMessage("Ugoos.Restored"));
  }

  internal async Task FixNetworkAsync(DeviceProfile profile)
  {
   // Other profiles return silently, before the supported-device check.
   if (!profile.X11 && !profile.IsUgoos14)
   {
    return;
   }
   profile.RequireSupportedDevice();
   logger(Localizer.GetMessage("Aosp.NetworkFix"));
   string networkStatus = await X11NetworkRepair.RepairNetworkAsync(adb, "apply");
   logger(networkStatus);
   if (networkStatus.Contains("VALIDATION=PENDING"))
   {
    logger(Localizer.GetMessage("Aosp.NetworkPending"));
   }
  }
 }
}
