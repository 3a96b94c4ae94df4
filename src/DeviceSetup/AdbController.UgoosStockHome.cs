/*
 * Performs two adb setup steps on a Ugoos unit. ConfirmStockHomeAsync re-reads the device, checks
 * it against the earlier profile, makes the stock launcher the preferred home activity and clears
 * a focused chooser by launching that launcher. RestoreScreensaverAsync reads a saved preferences
 * snapshot as root and writes saved values back to six settings. It removes home dream services
 * from component lists and reads each write back. Any failed check throws IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace DeviceSetup
{
	public sealed partial class AdbController
	{
		/// <summary>
		/// initialInfo must be the profile read before this step. Checks run in order: same device,
		/// same UgoosAtv, Ugoos 14 with IsHomeInstalledAsync false, stock home resolved.
		/// </summary>
		internal async Task ConfirmStockHomeAsync(DeviceProfile initialInfo)
		{
			DeviceProfile info = await GetDeviceAsync();
			initialInfo.RequireSameDevice(info);
			await VerifyUgoos14Async(info, false);
			if (info.UgoosAtv != initialInfo.UgoosAtv)
			{
				throw new IOException(Localizer.GetMessage("Ugoos.BaseUnknown"));
			}
			if (!info.IsUgoos14 || await IsHomeInstalledAsync())
			{
				throw new IOException(Localizer.GetMessage("Ugoos.Failed"));
			}
			string stockHome = info.StockHome;
			if (!await IsStockHomeResolvedAsync(info))
			{
				throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
			}
			// set-home-activity runs only when the current home differs. It counts only if the
			// output trims to "Success" and a fresh read matches.
			if (await ReadCurrentHomeAsync() != stockHome)
			{
				string result = await RunAdbAsync(new string[5] { "pm", "set-home-activity", "--user", "0", stockHome });
				if (result.Trim() != "Success" || await ReadCurrentHomeAsync() != stockHome)
				{
					throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
				}
			}
			string windowOutput = await RunAdbAsync(new string[2] { "dumpsys", "window" });
			// Matches an mCurrentFocus line naming ResolverActivity, meaning a chooser has focus.
			if (Regex.IsMatch(windowOutput, "(?m)^\\s*mCurrentFocus=[^\\r\\n]*[./]ResolverActivity[\\s}]"))
			{
				string status = await StartHomeActivityAsync(stockHome);
				if (!status.Contains("Status: ok"))
				{
					throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
				}
				// stockHome must have the form package/activity. For "com.a/.Main" the pattern
				// accepts focus "com.a/.Main" or "com.a/com.a.Main".
				string[] focusParts = stockHome.Split(new char[1] { '/' });
				string focusPattern = "(?m)^\\s*mCurrentFocus=[^\\r\\n]*\\s" + Regex.Escape(focusParts[0]) + "/(?:" + Regex.Escape(focusParts[0]) + ")?" + Regex.Escape(focusParts[1]) + "[\\s}]";
				// Polls ten times, 300 ms apart, and throws on the tenth miss.
				for (int attempt = 0; attempt < 10; attempt++)
				{
					string focusOutput = await RunAdbAsync(new string[2] { "dumpsys", "window" });
					if (Regex.IsMatch(focusOutput, focusPattern))
					{
						break;
					}
					if (attempt == 9)
					{
						throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
					}
					await Task.Delay(300);
				}
			}
			// Re-checks the home after the chooser handling, since launching it can change the
			// preference.
			if (await ReadCurrentHomeAsync() != stockHome)
			{
				throw new IOException(Localizer.GetMessage("Ugoos.Failed"));
			}
		}

		internal async Task RestoreScreensaverAsync()
		{
			// Runs with a 15-second timeout. Prefers the .bak copy when present, and prints
			// NO_SNAPSHOT when neither file exists.
			string snapshotXml = (await adb.RunAsync(15000, new string[2]
			{
				"shell",
				"su -c 'f=/data/user/0/info.lanbera.home/shared_prefs/home-dream-backup.xml; if test -f $f.bak; then f=$f.bak; fi; if test -f $f; then cat $f; else echo NO_SNAPSHOT; fi'"
			})).Trim();
			Dictionary<string, string> snapshotMap = new Dictionary<string, string>();
			if (snapshotXml != "NO_SNAPSHOT")
			{
				// Disables external resolution and DTDs and caps the input at 65536 characters.
				XmlDocument xmlDocument = new XmlDocument
				{
					XmlResolver = null
				};
				XmlReaderSettings settings = new XmlReaderSettings
				{
					DtdProcessing = DtdProcessing.Prohibit,
					MaxCharactersInDocument = 65536L
				};
				using (XmlReader xmlReader = XmlReader.Create(new StringReader(snapshotXml), settings))
				{
					xmlDocument.Load(xmlReader);
				}
				// Keys are the name attributes. A duplicate name keeps its last value.
				foreach (XmlElement xmlElement in xmlDocument.SelectNodes("/map/string"))
				{
					snapshotMap[xmlElement.GetAttribute("name")] = xmlElement.InnerText;
				}
			}
			string activeComponents = (await RunAdbAsync(new string[6] { "settings", "--user", "0", "get", "secure", "screensaver_components" })).Trim();
			string savedComponents;
			snapshotMap.TryGetValue("secure screensaver_components", out savedComponents);
			// Restores every setting when the active components match IsHomeDreamService or still
			// equal the snapshot's value. Otherwise only the default component is considered.
			bool needsRestore = IsHomeDreamService(activeComponents) || activeComponents == savedComponents;
			string[] settingKeys = new string[6]
			{
				"secure screensaver_activate_on_dock",
				"secure screensaver_default_component",
				"system screen_off_timeout",
				"secure screensaver_activate_on_sleep",
				"secure screensaver_enabled",
				"secure screensaver_components"
			};
			foreach (string settingKey in settingKeys)
			{
				string[] keyParts = settingKey.Split(' ');
				string currentValue = (await RunAdbAsync(new string[6] { "settings", "--user", "0", "get", keyParts[0], keyParts[1] })).Trim();
				string restoredValue = null;
				string savedValue;
				string ownedValue;
				if (needsRestore || keyParts[1] == "screensaver_default_component")
				{
					// Uses a saved value only when its "owned:" entry equals the current value, so
					// settings changed since the snapshot are left alone.
					if (snapshotMap.TryGetValue(settingKey, out savedValue) && snapshotMap.TryGetValue("owned:" + settingKey, out ownedValue) && ownedValue == currentValue)
					{
						restoredValue = savedValue;
					}
				}
				if (keyParts[1] == "screensaver_components" || keyParts[1] == "screensaver_default_component")
				{
					string components = restoredValue ?? currentValue;
					// For example, "x/Y,<dream>" becomes "x/Y". An empty remainder becomes "null",
					// meaning delete. The default component instead falls back to the deskclock
					// screensaver.
					if (components.Split(new char[1] { ',' }).Any(IsHomeDreamService))
					{
						string remaining = string.Join(",", components.Split(new char[1] { ',' }).Where(IsNotHomeDreamService));
						restoredValue = remaining.Length == 0 ? "null" : remaining;
						if (keyParts[1] == "screensaver_default_component" && restoredValue == "null")
						{
							restoredValue = "com.android.deskclock/com.android.deskclock.Screensaver";
						}
					}
				}
				if (restoredValue == null || restoredValue == currentValue)
				{
					continue;
				}
				if (restoredValue == "null")
				{
					await RunAdbAsync(new string[6] { "settings", "--user", "0", "delete", keyParts[0], keyParts[1] });
				}
				else
				{
					// Allows only an integer or a comma list of component-like tokens before the
					// value is single-quoted into the shell command.
					if (!Regex.IsMatch(restoredValue, "\\A(?:-?[0-9]+|[A-Za-z0-9_.$/]+(?:,[A-Za-z0-9_.$/]+)*)\\z"))
					{
						throw new IOException("Invalid saved " + settingKey);
					}
					await RunAdbAsync(new string[7] { "settings", "--user", "0", "put", keyParts[0], keyParts[1], "'" + restoredValue + "'" });
				}
				// Reads the value back. A deleted key must read as "null".
				string checkedValue = await RunAdbAsync(new string[6] { "settings", "--user", "0", "get", keyParts[0], keyParts[1] });
				if (checkedValue.Trim() != restoredValue)
				{
					throw new IOException("Could not restore " + settingKey);
				}
			}
		}
	}
}
