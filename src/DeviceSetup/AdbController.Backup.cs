/*
 * Backs up and restores a home app's preference files on a rooted device by running root shell
 * scripts over adb, and installs a TV store app when the store package has no leanback launcher
 * entry. Backup copies the chosen preference files into a hash-checked tar inside a root-owned
 * vault. Restore unpacks a ready archive, checks its hashes and writes each file back with the
 * app's owner, mode and SELinux label. Before the store install, the current store APKs are pulled
 * into a per-profile backup directory, and each file must match the digest computed on the device.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DeviceSetup
{
	public sealed partial class AdbController
	{
		/// <summary>
		/// Does nothing when the home app is absent, and checks the installed signer before
		/// touching files.
		/// </summary>
		private async Task BackupPrefsAsync()
		{
			if (!await this.IsHomeInstalledAsync())
			{
				return;
			}
			await this.VerifyInstalledHomeSignerAsync();
			// Under set -eu any failing test stops the script before the marker is echoed. The app
			// uid must fall between 10000 and 99999. A .bak file, when present, is copied instead
			// of the live file; missing files are skipped, while empty files, files over 8388608
			// bytes or files with the wrong owner abort the script. The tar is extracted into
			// check and its hashes verified before it replaces pending.tar. If the
			// rollback-update-removal flag exists, the script only requires a non-empty
			// pending.tar and reports success.
			string backupScript = "set -eu; umask 077; vault=/data/adb/lanbera-home-user0; app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; test ! -L $vault; mkdir -p $vault; test -d $vault; test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; test ! -L $archive; test ! -L $ready; if test -f $vault/rollback-update-removal; then test -s $archive; echo TZ_PREFS_SAVED; exit 0; fi; test \"$(am get-started-user-state 0)\" = RUNNING_UNLOCKED; am force-stop --user 0 info.lanbera.home; test -d $app; test ! -L $app; test ! -L $prefs; uid=$(stat -c %u $app); test $uid -ge 10000; test $uid -lt 100000; gid=$(stat -c %g $app); work=$(mktemp -d $vault/work.XXXXXXXX); trap \"rm -rf -- $work\" EXIT; cd $work; : > hashes; for name in $names; do src=$prefs/$name; test ! -L $src; test ! -L $src.bak; if test -f $src.bak; then src=$src.bak; fi; if ! test -e $src; then continue; fi; test -f $src; test -s $src; test \"$(stat -c %u $src)\" = $uid; test \"$(stat -c %s $src)\" -le 8388608; cp $src $name; cmp -s $src $name; sha256sum $name >> hashes; done; tar -cf stage.tar hashes $(for n in $names; do if test -f $n; then echo $n; fi; done); mkdir check; (cd check; tar -xf ../stage.tar; cmp -s hashes ../hashes; if test -s hashes; then sha256sum -c hashes >/dev/null; fi); mv -f stage.tar $archive; rm -f $ready $vault/dream-reinstall; sync; echo TZ_PREFS_SAVED";
			// The script sits inside single quotes, so it uses only double quotes. 2>&1 puts error
			// text into the output, and the call has a 30000 ms timeout.
			string output = await this.adb.RunAsync(30000, new string[]
			{
				"shell",
				"su -c '" + backupScript + "' 2>&1"
			});
			// Only the last output line counts, so earlier noise from su does not matter.
			string result = AdbController.GetLastLine(output);
			if (result != "TZ_PREFS_SAVED")
			{
				throw new IOException("Ugoos14 Home settings backup did not complete");
			}
		}

		/// <summary>
		/// Reads reinstall.tar, not the pending.tar that backup writes, and fails if it is absent.
		/// </summary>
		private async Task RestorePrefsAsync()
		{
			await this.VerifyInstalledHomeSignerAsync();
			// Each file goes to a temp file inside the prefs directory and is then moved over the
			// target, so the target is replaced in one step. Deleting .bak stops a stale copy from
			// being used, and each result is checked for content, uid:gid:600 and the same SELinux
			// context as the app directory. The dream-reinstall marker is created before the
			// archive and rollback flag are removed.
			string restoreScript = "set -eu; umask 077; vault=/data/adb/lanbera-home-user0; app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; test ! -L $vault; mkdir -p $vault; test -d $vault; test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; test ! -L $archive; test ! -L $ready; test -f $ready; test \"$(am get-started-user-state 0)\" = RUNNING_UNLOCKED; am force-stop --user 0 info.lanbera.home; test -d $app; test ! -L $app; test ! -L $prefs; uid=$(stat -c %u $app); test $uid -ge 10000; test $uid -lt 100000; gid=$(stat -c %g $app); work=$(mktemp -d $vault/work.XXXXXXXX); trap \"rm -rf -- $work\" EXIT; cd $work; tar -xf $ready; test -f hashes; if test -s hashes; then sha256sum -c hashes >/dev/null; fi; if ! test -d $prefs; then mkdir $prefs; chown $uid:$gid $prefs; chmod 770 $prefs; restorecon -F $prefs; fi; for name in $names; do if ! test -f $name; then continue; fi; test ! -L $name; dst=$prefs/$name; test ! -L $dst; test ! -L $dst.bak; tmp=$(mktemp $prefs/.tzrestore.XXXXXXXX); cp $name $tmp; cmp -s $name $tmp; chown $uid:$gid $tmp; chmod 600 $tmp; restorecon -F $tmp; mv -f $tmp $dst; restorecon -F $dst; rm -f $dst.bak; cmp -s $name $dst; test \"$(stat -c %u:%g:%a $dst)\" = $uid:$gid:600; test \"$(ls -Zd $dst | cut -d \" \" -f1)\" = \"$(ls -Zd $app | cut -d \" \" -f1)\"; done; touch $vault/dream-reinstall; sync; rm -f $ready $vault/rollback-update-removal; echo TZ_PREFS_RESTORED";
			string output = await this.adb.RunAsync(30000, new string[]
			{
				"shell",
				"su -c '" + restoreScript + "' 2>&1"
			});
			string result = AdbController.GetLastLine(output);
			if (result != "TZ_PREFS_RESTORED")
			{
				throw new IOException("Ugoos14 Home settings restore did not complete");
			}
		}

		/// <summary>
		/// An IOException from the first sha256sum run, or a null result, leads to exactly one
		/// retry, and a second failure propagates. The reply must be a 64-digit hex digest, then
		/// blanks, an optional '*' and exactly the requested path. The digest is uppercased to
		/// match the form stored in sha256.txt.
		/// </summary>
		private async Task<string> ComputeChecksumAsync(string fileName)
		{
			string checksum;
			try
			{
				checksum = await this.adb.RunAsync(180000, new string[]
				{
					"shell",
					"sha256sum",
					fileName
				});
			}
			catch (IOException)
			{
				checksum = null;
			}
			if (checksum == null)
			{
				checksum = await this.adb.RunAsync(180000, new string[]
				{
					"shell",
					"sha256sum",
					fileName
				});
			}
			Match match = Regex.Match(checksum.Trim(), "\\A([A-Fa-f0-9]{64})[ \\t]+\\*?" + Regex.Escape(fileName) + "\\z");
			if (!match.Success)
			{
				throw new IOException("Invalid SHA-256 response for " + fileName);
			}
			return match.Groups[1].Value.ToUpperInvariant();
		}

		private async Task<bool> HasLeanbackLauncherAsync()
		{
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
				"android.intent.category.LEANBACK_LAUNCHER",
				"-p",
				"com.android.vending"
			});
			string[] lines = output.Split(new char[]
			{
				'\n'
			});
			// True when any line of the resolver output passes IsPlayStorePath.
			return lines.Any(AdbController.IsPlayStorePath);
		}

		private async Task PullPlayApksAsync(DeviceProfile profile)
		{
			string outputDirectory = this.GetBackupDirectory(profile);
			string checksumFile = Path.Combine(outputDirectory, "sha256.txt");
			// An existing sha256.txt means an earlier pull finished, so that set is handed to
			// ReadBackupHashes and nothing is pulled again.
			if (File.Exists(checksumFile))
			{
				AdbController.ReadBackupHashes(outputDirectory);
				return;
			}
			Directory.CreateDirectory(outputDirectory);
			string output = await this.RunAdbAsync(new string[]
			{
				"pm",
				"path",
				"com.android.vending"
			});
			string[] apkPaths = output.Split(new char[]
			{
				'\n'
			}, StringSplitOptions.RemoveEmptyEntries);
			// Between 1 and 80 paths are accepted.
			if (apkPaths.Length == 0 || apkPaths.Length > 80)
			{
				throw new IOException("Missing Google Play APK set");
			}
			List<string> lines = new List<string>();
			foreach (string line in apkPaths)
			{
				// Only data/app paths or the fixed priv-app path are allowed, and ".." is rejected
				// as well. The file name has no slash, so localPath stays inside outputDirectory.
				Match pathMatch = Regex.Match(line.Trim(), "^package:(/(?:data/app/[A-Za-z0-9_~=+./-]+|system/priv-app/GooglePlayStore)/([A-Za-z0-9_.-]+\\.apk))$");
				if (!pathMatch.Success || pathMatch.Groups[1].Value.Contains(".."))
				{
					throw new IOException("Unexpected Play APK path");
				}
				string packagePath = pathMatch.Groups[1].Value;
				string apkName = pathMatch.Groups[2].Value;
				string localPath = Path.Combine(outputDirectory, apkName);
				await this.adb.RunAsync(120000, new string[]
				{
					"pull",
					packagePath,
					localPath
				});
				string expectedChecksum = PayloadInstaller.ComputeFileSha256(localPath);
				string remoteChecksum = await this.ComputeChecksumAsync(packagePath);
				if (remoteChecksum != expectedChecksum)
				{
					throw new IOException("Play backup checksum mismatch");
				}
				// A single space between digest and name is the format ResolveVerifiedPath
				// expects.
				lines.Add(expectedChecksum + " " + apkName);
			}
			// sha256.txt is written last, through a temp file and a move, so an interrupted run
			// leaves no sha256.txt and the pull is repeated.
			string tempFile = checksumFile + "." + Guid.NewGuid().ToString("N");
			File.WriteAllLines(tempFile, lines);
			File.Move(tempFile, checksumFile);
		}

		/// <summary>
		/// Checks one sha256.txt line: the name may not contain separators, and the file on disk
		/// must hash to the recorded uppercase digest before its path is returned.
		/// </summary>
		private sealed class PlayBackupVerifier
		{
			public string backupDirectory;

			public string ResolveVerifiedPath(string line)
			{
				Match match = Regex.Match(line, "^([A-F0-9]{64}) ([A-Za-z0-9_.-]+\\.apk)$");
				if (!match.Success)
				{
					throw new IOException("Invalid Play backup");
				}
				string path = Path.Combine(this.backupDirectory, match.Groups[2].Value);
				if (PayloadInstaller.ComputeFileSha256(path) != match.Groups[1].Value)
				{
					throw new IOException("Play backup checksum mismatch");
				}
				return path;
			}
		}

		private async Task InstallTvPlayStoreAsync(DeviceProfile profile)
		{
			// Already installed when the leanback entry resolves. Devices whose profile sets the
			// ATV flag are refused instead of having the store installed.
			if (await this.HasLeanbackLauncherAsync())
			{
				return;
			}
			if (profile.UgoosAtv)
			{
				throw new IOException(Localizer.GetMessage("Ugoos.AtvStore"));
			}
			string installerPath = this.kit.ResolvePayloadPath("ugoos-tv-store.apk");
			// The bundled APK must match a fixed digest before it is used.
			if (PayloadInstaller.ComputeFileSha256(installerPath) != "15D6A50CF48A640DEB5EEC3CCEC123EEF6E939B2BBBB84A56B539485224B40D7")
			{
				throw new IOException("TV Play Store checksum mismatch");
			}
			this.logger(Localizer.GetMessage("Ugoos.Market"));
			await this.PullPlayApksAsync(profile);
			// The pull can take minutes, so the device is checked to still be the same one before
			// installing.
			profile.RequireSameDevice(await this.GetDeviceAsync());
			// -r replaces the installed app and -d allows a downgrade.
			string output = await this.adb.RunAsync(180000, new string[]
			{
				"install",
				"-r",
				"-d",
				installerPath
			});
			// The install counts only when the output contains Success and the leanback entry now
			// resolves.
			if (!output.Contains("Success") || !await this.HasLeanbackLauncherAsync())
			{
				throw new IOException("TV Play Store: " + output);
			}
		}
	}
}
