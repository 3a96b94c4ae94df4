/*
 * Drives a TV box over adb: it derives per-device state paths, wraps shell commands, reads dumpsys
 * and window output, and runs the UGOOS Android 14 install through a Magisk module. Parsers are
 * static and tolerate null input. The install runs in a fixed order: device check, HOME snapshot,
 * operation runner, Play Store install, stock launcher disable, module push and install, reboot,
 * then prefs restore, remote setup and a read-back of the new HOME.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DeviceAuth;

namespace DeviceSetup
{
	public sealed partial class AdbController
	{
		/// <summary>
		/// Resolves local payload files, such as the module zip pushed during install.
		/// </summary>
		private readonly PayloadInstaller kit;

		private readonly string stateDirectory;

		private readonly Action<string> logger;

		private readonly IOperationRunner options;

		/// <summary>
		/// Starts as the same call object as adb; the install's final runner step goes through this
		/// one.
		/// </summary>
		private IRemoteCall currentAdb;

		/// <summary>The box's recovery journal, once loaded or started.</summary>
		internal RecoveryJournal Journal;

		/// <summary>Path of the journal file.</summary>
		internal string JournalPath;

		/// <summary>True while a reboot or reconnect is under way.</summary>
		internal bool Reconnecting;

		/// <summary>Auto-keep the new HOME (--auto-keep-home).</summary>
		internal bool AutoKeepHome;

		public AdbController(IRemoteCall adb, PayloadInstaller kit, string stateDirectory, Action<string> logger, IOperationRunner options)
		{
			this.adb = adb;
			this.currentAdb = adb;
			this.kit = kit;
			this.stateDirectory = stateDirectory;
			this.logger = logger;
			// Without a runner of its own the purchase check still runs, with no prompts.
			this.options = options ?? new DeviceActivator(new PurchaseClient(), null);
		}

		/// <summary>
		/// Characters outside letters, digits, '_', '.' and '-' become '_', so Product "X96 Max"
		/// and Serial "ab:12" give devices/X96_Max-ab_12/recovery.json under stateDirectory.
		/// </summary>
		internal string GetStateFilePath(DeviceProfile profile)
		{
			string name = Regex.Replace(profile.Product + "-" + profile.Serial, "[^A-Za-z0-9_.-]", "_");
			return Path.Combine(stateDirectory, "devices", name, "recovery.json");
		}

		internal string GetBackupDirectory(DeviceProfile profile)
		{
			// The backup folder sits next to recovery.json in the same per-device folder.
			return Path.Combine(Path.GetDirectoryName(GetStateFilePath(profile)), "play-backup");
		}

		internal Task<string> CallHandoverAsync(string method, string[] args)
		{
			return RunAdbAsync(new[] { "content", "call", "--uri", "content://info.lanbera.home.handover", "--method", method }.Concat(args).ToArray());
		}

		/// <summary>
		/// Matches name= only right after '{' or a comma, so "code" in "Bundle[{ok=1, code=3}]"
		/// gives "3" but does not match "errcode=". The value stops at the next ',' or '}'. Returns
		/// null when the field is absent.
		/// </summary>
		internal static string ExtractField(string bundle, string name)
		{
			Match match = Regex.Match(bundle ?? "", "(?:\\{|,\\s*)" + Regex.Escape(name) + "=([^,}]*)");
			return match.Success ? match.Groups[1].Value.Trim() : null;
		}

		internal static int ParseDeviceInt(string text)
		{
			int value;
			// Only a leading sign is allowed, so the text is trimmed first. Invariant culture
			// keeps "-1" parsing the same under any locale.
			if (!int.TryParse((text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
			{
				throw new IOException("Unexpected number from the box: " + text);
			}
			return value;
		}

		/// <summary>The package's enabled state for user 0: 0 default, 1 enabled, 2-4 disabled, -1 not installed.</summary>
		internal async Task<int> ReadPackageStateAsync(string package)
		{
			string dump = await RunAdbAsync("dumpsys", "package", package);
			if (!dump.Contains("Package [" + package + "]"))
			{
				return -1;
			}
			// Only the first "User 0:" line is read; "installed=false" there counts as not
			// installed.
			Match user = Regex.Match(dump, "(?m)^\\s*User 0:[^\\r\\n]*");
			if (!user.Success || user.Value.Contains("installed=false"))
			{
				return -1;
			}
			Match enabled = Regex.Match(user.Value, "\\benabled=(-?\\d+)");
			if (!enabled.Success)
			{
				throw new IOException("Missing enabled state of " + package);
			}
			return ParseDeviceInt(enabled.Groups[1].Value);
		}

		/// <summary>The state of the ATV launcher's HOME activity: 1 enabled, 0 default, below 0 disabled or unreadable.</summary>
		internal static int ParseHomeEnabledState(string dump)
		{
			if (!(dump ?? "").Contains("Package [com.google.android.tvlauncher]"))
			{
				return -1;
			}
			// Remembers the last components header seen. A MainActivity line counts only while a
			// header is active.
			string section = null;
			foreach (string raw in dump.Split('\n'))
			{
				string line = raw.Trim();
				if (line == "disabledComponents:" || line == "enabledComponents:")
				{
					section = line;
				}
				else if (line == "com.google.android.tvlauncher.MainActivity" && section != null)
				{
					return section == "disabledComponents:" ? -1 : 1;
				}
				else if (line.Contains(":") || line.Length == 0)
				{
					section = null;
				}
			}
			return 0;
		}

		private Task<string> StartHomeActivityAsync(string component)
		{
			// -W makes am wait until the launch completes before returning its output.
			return RunAdbAsync("am", "start", "-W", "-a", "android.intent.action.MAIN", "-c", "android.intent.category.HOME", "-n", component);
		}

		private Task<string> WakeDeviceAsync()
		{
			return RunAdbAsync("input", "keyevent", "KEYCODE_WAKEUP");
		}

		private Task<string> StartLanberaHomeAsync()
		{
			return StartHomeActivityAsync(DeviceRules.HomeActivityComponent);
		}

		private Task DelayAsync(int milliseconds)
		{
			return Task.Delay(milliseconds);
		}

		internal static string GetLastLine(string text)
		{
			// Returns the last line left after TrimLine and IsNonEmpty, or "" when none remain.
			return (text ?? "").Split('\n').Select(TrimLine).Where(IsNonEmpty).LastOrDefault() ?? "";
		}

		internal static bool IsHomeApkPath(string path)
		{
			// Accepts the fixed system path or one or two allowed segments under /data/app ending
			// in base.apk. The regex admits '.' in segments, so "/../" and "/./" are rejected
			// separately.
			return path == "/system/app/LanberaUgoosHome/LanberaUgoosHome.apk"
				|| (Regex.IsMatch(path ?? "", "\\A/data/app/(?:[A-Za-z0-9_~=+.-]+/){1,2}base\\.apk\\z") && !path.Contains("/../") && !path.Contains("/./"));
		}

		internal static bool IsUsbDebuggingPrompt(string windowDump)
		{
			return Regex.IsMatch(windowDump ?? "", "(?m)^\\s*mCurrentFocus=[^\\r\\n]*UsbDebuggingActivity");
		}

		internal static bool IsPlayProtectPrompt(string focus)
		{
			return Regex.IsMatch(focus ?? "", "mCurrentFocus=[^\\r\\n]*com\\.android\\.vending/[^\\s}]*(?:[Vv]erifier|PackageWarningDialog)");
		}

		internal static string[] ReadBackupHashes(string directory)
		{
			PlayBackupVerifier verifier = new PlayBackupVerifier { backupDirectory = directory };
			// Each non-empty line of sha256.txt goes through ResolveVerifiedPath. An empty list is
			// rejected so a blank manifest is not accepted as a backup.
			string[] paths = File.ReadAllLines(Path.Combine(directory, "sha256.txt")).Where(IsNonEmpty).Select(verifier.ResolveVerifiedPath).ToArray();
			if (paths.Length == 0)
			{
				throw new IOException("Invalid Play backup");
			}
			return paths;
		}

		/// <summary>UGOOS Android 14 through the Magisk module: the install that the module removal undoes.</summary>
		private async Task InstallUgoosModuleAsync(DeviceProfile profile, string address)
		{
			await VerifyUgoos14Async(profile);
			// The current HOME is captured before any change to the box.
			await CaptureBaseSnapshotAsync(profile, await ReadCurrentHomeAsync());
			await options.ExecuteAsync(adb, logger);
			// The box answering now must match the profile read before the runner step.
			profile.RequireSameDevice(await GetDeviceAsync());
			await InstallTvPlayStoreAsync(profile);
			await DisableStockLauncherAsync(profile);
			logger(Localizer.GetMessage("Ugoos.Stage"));
			string module = kit.ResolvePayloadPath("ugoos14.zip");
			// A fresh GUID name keeps leftover files from earlier runs from being reused.
			string remote = "/data/local/tmp/lanbera-ugoos14-" + Guid.NewGuid().ToString("N") + ".zip";
			await adb.RunAsync(120000, "push", module, remote);
			try
			{
				// stdin comes from /dev/null, so su gets no input from the adb session.
				await adb.RunAsync(120000, "shell", "su -c 'magisk --install-module " + remote + "' </dev/null");
			}
			finally
			{
				// Removes the pushed zip even when the module install throws.
				await adb.RunAsync(15000, "shell", "rm", "-f", remote);
			}
			// Magisk modules take effect only after a reboot.
			await RebootAndReconnectAsync(profile, address);
			if (await StagePrefsArchiveAsync(true, false))
			{
				await RestorePrefsAsync();
			}
			await ConfigureRemotePanelsAsync();
			await WaitForRemoteBindingAsync(profile);
			// The HOME is set, then read back; a mismatch throws rather than reporting success.
			await RunAdbAsync("cmd", "package", "set-home-activity", "--user", "0", DeviceRules.HomeActivityComponent);
			if (await ReadCurrentHomeAsync() != DeviceRules.HomeActivityComponent)
			{
				throw new IOException(Localizer.GetMessage("Новый HOME не закрепился."));
			}
			await options.ExecuteAlternateAsync(currentAdb, logger);
			logger(profile.UgoosLabel + " · " + Localizer.GetMessage("Ugoos.Done"));
		}
	}
}
