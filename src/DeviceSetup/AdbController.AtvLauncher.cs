/*
 * Manages the stock TV home launcher and a backed-up app store package on a device over adb,
 * during setup and teardown. RestorePlayStoreAsync reinstalls APKs listed in a local backup
 * manifest. It then confirms the install by comparing checksums taken on the device with local
 * file hashes. The launcher methods share a root-only vault directory on the device, where a small
 * record file stores the launcher's original enabled state. HasSavedLauncherStateAsync reads that
 * record. DisableStockLauncherAsync writes it once before disabling the launcher,
 * RestoreStockLauncherAsync needs it before restoring, and IsStockHomeResolvedAsync uses it to
 * decide whether a second lookup is worth trying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DeviceSetup
{
    public sealed partial class AdbController
    {
        /// <summary>
        /// Runs only when the profile's flag is false and the backup manifest exists, so it does
        /// nothing on a second call after a successful restore. Any install failure, unexpected
        /// path line or checksum mismatch throws IOException and leaves the manifest in place.
        /// </summary>
        private async Task RestorePlayStoreAsync(DeviceProfile profile)
        {
            if (!profile.UgoosAtv)
            {
                string backupDirectory = this.GetBackupDirectory(profile);
                if (File.Exists(Path.Combine(backupDirectory, "sha256.txt")))
                {
                    string[] apks = AdbController.ReadBackupHashes(backupDirectory);
                    // The 240-second timeout covers a full install; "-r" and "-d" let the install
                    // replace an existing or newer package.
                    string installOutput = await this.adb.RunAsync(240000, Enumerable.Concat<string>(new string[]
                    {
                        (apks.Length == 1) ? "install" : "install-multiple",
                        "-r",
                        "-d"
                    }, apks).ToArray<string>());
                    if (!installOutput.Contains("Success"))
                    {
                        throw new IOException("Play Store: " + installOutput);
                    }
                    string[] playPaths = (await this.RunAdbAsync(new string[]
                    {
                        "pm",
                        "path",
                        "com.android.vending"
                    })).Split(new char[]
                    {
                        '\n'
                    }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> restoredChecksums = new List<string>();
                    foreach (string line in playPaths)
                    {
                        // Each path line must be an absolute .apk path; anything else aborts the
                        // restore rather than being skipped.
                        Match match = Regex.Match(line.Trim(), "^package:(/[A-Za-z0-9_~=/+.\\-]+\\.apk)$");
                        if (!match.Success)
                        {
                            throw new IOException("Unexpected restored Play path");
                        }
                        restoredChecksums.Add(await this.ComputeChecksumAsync(match.Groups[1].Value));
                    }
                    // Both lists are sorted, so order does not matter, but counts must agree: two
                    // local files against three device paths fail.
                    if (!restoredChecksums.OrderBy((string checksum) => checksum).SequenceEqual(apks.Select(PayloadInstaller.ComputeFileSha256).OrderBy((string checksum) => checksum)))
                    {
                        throw new IOException("Restored Play checksums differ");
                    }
                    // Renaming the manifest marks the backup as consumed; the GUID suffix keeps
                    // earlier restored files from colliding.
                    File.Move(Path.Combine(backupDirectory, "sha256.txt"), Path.Combine(backupDirectory, "restored-" + Guid.NewGuid().ToString("N") + ".txt"));
                }
            }
        }

        /// <summary>
        /// Returns true only if the root script prints exactly TZ_OWNED. It first creates or checks
        /// the vault: not a symlink, a directory, owned by uid 0, mode 700. It prints the marker
        /// only if the record file exists and holds 0 or 1. Other content exits with status 1 and
        /// no marker, so the method returns false.
        /// </summary>
        private async Task<bool> HasSavedLauncherStateAsync()
        {
            string output = await this.adb.RunAsync(15000, new string[]
            {
                "shell",
                "su -c 'set -eu; umask 077; vault=/data/adb/lanbera-home-user0; app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; test ! -L $vault; mkdir -p $vault; test -d $vault; test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; test ! -L $archive; test ! -L $ready; f=$vault/atv-home-component; test ! -L $f; if test -f $f; then case \"$(cat $f)\" in 0|1) echo TZ_OWNED;; *) exit 1;; esac; fi' </dev/null"
            });
            return output.Trim() == "TZ_OWNED";
        }

        private async Task DisableStockLauncherAsync(DeviceProfile profile)
        {
            if (!profile.UgoosAtv)
            {
                return;
            }
            bool owned = await this.HasSavedLauncherStateAsync();
            if (!owned)
            {
                string dump = await this.RunAdbAsync(new string[]
                {
                    "dumpsys",
                    "package",
                    "com.google.android.tvlauncher"
                });
                // A negative value means the launcher's enabled state could not be read from the
                // dump, so nothing is saved.
                int componentState = AdbController.ParseHomeEnabledState(dump);
                if (componentState < 0)
                {
                    throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
                }
                // The record is written to a temp file and moved into place. "test ! -e $f"
                // refuses to overwrite an existing record, so the original state is captured only
                // once, even across retries.
                await this.adb.RunAsync(15000, new string[]
                {
                    "shell",
                    "su -c 'set -eu; umask 077; vault=/data/adb/lanbera-home-user0; app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; test ! -L $vault; mkdir -p $vault; test -d $vault; test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; test ! -L $archive; test ! -L $ready; f=$vault/atv-home-component; test ! -e $f; test ! -L $f; test ! -L $f.tmp; printf " + componentState + " > $f.tmp; chmod 600 $f.tmp; mv $f.tmp $f; sync' </dev/null"
                });
            }
            // The disable step runs whether or not a record was just saved, so repeated calls
            // leave the launcher disabled.
            await this.adb.RunAsync(15000, new string[]
            {
                "shell",
                "su -c 'pm disable --user 0 com.google.android.tvlauncher/.MainActivity' </dev/null"
            });
        }

        /// <summary>
        /// Does nothing without a saved record. Success requires both the recovery script's marker
        /// in the output and the record having disappeared afterwards; otherwise it throws.
        /// </summary>
        private async Task RestoreStockLauncherAsync(DeviceProfile profile)
        {
            if (!profile.UgoosAtv)
            {
                return;
            }
            bool owned = await this.HasSavedLauncherStateAsync();
            if (!owned)
            {
                return;
            }
            string output = await this.adb.RunAsync(20000, new string[]
            {
                "shell",
                "su -c 'sh /data/adb/service.d/lanbera-atv-home-recovery.sh --restore-now' </dev/null"
            });
            if (!output.Contains("TZ_ATV_HOME_RESTORED") || await this.HasSavedLauncherStateAsync())
            {
                throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
            }
        }

        /// <summary>
        /// The expected value has the form package/activity, and the package part limits the query.
        /// </summary>
        private async Task<bool> IsStockHomeResolvedAsync(DeviceProfile profile)
        {
            string expected = profile.StockHome;
            string output = await this.RunAdbAsync(new string[]
            {
                "cmd",
                "package",
                "resolve-activity",
                "--brief",
                "--user",
                "0",
                "-a",
                "android.intent.action.MAIN",
                "-c",
                "android.intent.category.HOME",
                "-p",
                expected.Split(new char[] { '/' })[0]
            });
            // Exactly one matching line counts as resolved; zero matches or duplicates fall
            // through.
            if (output.Split(new char[] { '\n' }).Count((string line) => DeviceRules.NormalizeComponent(line.Trim()) == expected) == 1)
            {
                return true;
            }
            // The second lookup is only tried on flagged profiles whose launcher state this code
            // saved.
            if (!profile.UgoosAtv || !await this.HasSavedLauncherStateAsync())
            {
                return false;
            }
            // This repeats the first query with an extra query-flags value, applying the same
            // exactly-one rule.
            output = await this.RunAdbAsync(new string[]
            {
                "cmd",
                "package",
                "resolve-activity",
                "--brief",
                "--query-flags",
                "512",
                "--user",
                "0",
                "-a",
                "android.intent.action.MAIN",
                "-c",
                "android.intent.category.HOME",
                "-p",
                expected.Split(new char[] { '/' })[0]
            });
            return output.Split(new char[] { '\n' }).Count((string line) => DeviceRules.NormalizeComponent(line.Trim()) == expected) == 1;
        }
    }
}
