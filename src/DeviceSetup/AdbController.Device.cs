/*
 * Reads identity and launcher state from a connected Android device through adb shell commands and
 * collects it in a DeviceProfile. GetDeviceAsync reads system properties, checks the device, and
 * sets the shared currentAdb field. DetectDeviceAsync builds on that result by adding the current
 * home component and package states. ListFactoryHomesAsync keeps only HOME activities that belong
 * to system packages.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DeviceSetup
{
	public sealed partial class AdbController
	{
		internal async Task<DeviceProfile> GetDeviceAsync()
		{
			DeviceProfile device = new DeviceProfile();
			device.Brand = await GetPropAsync("ro.product.brand");
			device.Model = await GetPropAsync("ro.product.model");
			device.Product = await GetPropAsync("ro.product.name");
			device.Hardware = await GetPropAsync("ro.product.device");
			device.Serial = await GetPropAsync("ro.serialno");
			device.Fingerprint = await GetPropAsync("ro.build.fingerprint");
			device.User = 0;
			// Some properties are read only for specific brand and model pairs; isX2Cube is true
			// only for brand "Model" with model "Model-X2".
			bool isX2Cube = device.Brand == "Model" && device.Model == "Model-X2";
			if (isX2Cube)
			{
				device.Platform = await GetPropAsync("ro.board.platform");
			}
			if (isX2Cube || (device.Brand == "TOX" && device.Model == "TOX1"))
			{
				device.Manufacturer = await GetPropAsync("ro.product.manufacturer");
				device.Board = await GetPropAsync("ro.product.board");
				device.Release = await GetPropAsync("ro.build.version.release");
			}
			if (device.Brand == "KINHANK" && device.Model == "G1")
			{
				device.Release = await GetPropAsync("ro.build.version.release");
			}
			device.Sdk = ParseDeviceInt(await GetPropAsync("ro.build.version.sdk"));
			// The support check runs once with User still 0 and again after the current user has
			// been parsed.
			device.RequireSupportedDevice();
			device.User = ParseDeviceInt(await RunAdbAsync(new string[] { "am", "get-current-user" }));
			device.RequireSupportedDevice();
			if (device.IsTanixW2)
			{
				// currentAdb is reset to plain adb before the uid is read, so a proxy from an
				// earlier call is not still selected at that point.
				currentAdb = adb;
				string uid = (await RunAdbAsync(new string[] { "id", "-u" })).Trim();
				// Only uid 0 (root) or 2000 (shell) is accepted. A root shell makes currentAdb a
				// ShellRootProxy around adb; any other uid throws.
				if (uid != "0" && uid != "2000")
				{
					throw new IOException(Localizer.GetMessage("W2.Shell"));
				}
				currentAdb = ((uid == "0") ? new ShellRootProxy(adb) : adb);
			}
			else
			{
				currentAdb = adb;
			}
			return device;
		}

		internal async Task<DeviceProfile> DetectDeviceAsync()
		{
			DeviceProfile info = await GetDeviceAsync();
			info.Home = await ReadCurrentHomeAsync();
			// The package name is the text before '/', so "com.a/.Main" gives "com.a".
			info.State = await ReadPackageStateAsync(info.Home.Split(new char[] { '/' })[0]);
			info.RecoveryState = await ReadPackageStateAsync("com.google.android.tungsten.setupwraith");
			return info;
		}

		internal async Task<string> ReadCurrentHomeAsync()
		{
			string output = await RunAdbAsync(new string[]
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
				"android.intent.category.HOME"
			});
			string[] candidates = output.Split(new char[] { '\n' })
				.Select(line => TrimLine(line))
				.Where(line => IsValidComponent(line))
				.ToArray();
			// No valid line, or more than one, counts as ambiguous, and the exception message
			// includes the raw output.
			if (candidates.Length != 1)
			{
				throw new IOException(Localizer.GetMessage("Не удалось однозначно определить главный экран: ") + output);
			}
			return DeviceRules.NormalizeComponent(candidates[0]);
		}

		internal async Task<string[]> ListFactoryHomesAsync(DeviceProfile info)
		{
			string resolveOutput = await RunAdbAsync(new string[]
			{
				"cmd",
				"package",
				"query-activities",
				"--components",
				"--user",
				"0",
				"-a",
				"android.intent.action.MAIN",
				"-c",
				"android.intent.category.HOME"
			});
			string packagesOutput = await RunAdbAsync(new string[]
			{
				"pm",
				"list",
				"packages",
				"-s",
				"--user",
				"0"
			});
			string[] homes = resolveOutput.Split(new char[] { '\n' })
				.Select(line => NormalizeComponent(line))
				.ToArray();
			string[] systemPackages = packagesOutput.Split(new char[] { '\n' })
				.Select(line => TrimLine(line))
				.ToArray();
			// For this model, every restorable HOME component from a system package is returned,
			// without duplicates.
			if (info.IsX98S500)
			{
				return homes
					.Where(component => DeviceRules.IsRestorableComponent(component))
					.Where(component => systemPackages.Contains("package:" + component.Split(new char[] { '/' })[0]))
					.Distinct()
					.ToArray();
			}
			string[] candidates;
			if (!info.IsTox1)
			{
				candidates = new string[] { info.StockHome };
			}
			else
			{
				candidates = DeviceProfile.Tox1Launchers;
			}
			// A candidate is kept only if it appears as a HOME activity and pm lists its package
			// as "package:<name>". Candidate order is kept.
			return candidates
				.Where(component => homes.Contains(component) && systemPackages.Contains("package:" + component.Split(new char[] { '/' })[0]))
				.ToArray();
		}
	}
}
