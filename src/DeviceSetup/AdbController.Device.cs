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
			DeviceProfile info = new DeviceProfile();
			info.Brand = await GetPropAsync("ro.product.brand");
			info.Model = await GetPropAsync("ro.product.model");
			info.Product = await GetPropAsync("ro.product.name");
			info.Hardware = await GetPropAsync("ro.product.device");
			info.Serial = await GetPropAsync("ro.serialno");
			info.Fingerprint = await GetPropAsync("ro.build.fingerprint");
			info.User = 0;
			DeviceProfile device = info;
			bool isTargetModel = device.Brand == "Model" && device.Model == "Model-X2";
			if (isTargetModel)
			{
				device.Platform = await GetPropAsync("ro.board.platform");
			}
			if (isTargetModel || (device.Brand == "TOX" && device.Model == "TOX1"))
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
			device.RequireSupportedDevice();
			device.User = ParseDeviceInt(await RunAdbAsync(new string[] { "am", "get-current-user" }));
			device.RequireSupportedDevice();
			if (device.IsTanixW2)
			{
				currentAdb = adb;
				string name = (await RunAdbAsync(new string[] { "id", "-u" })).Trim();
				if (name != "0" && name != "2000")
				{
					throw new IOException(Localizer.GetMessage("W2.Shell"));
				}
				currentAdb = ((name == "0") ? new ShellRootProxy(adb) : adb);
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
				.Select(line => TrimValue(line))
				.Where(line => IsValidComponent(line))
				.ToArray();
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
			string[] packages = resolveOutput.Split(new char[] { '\n' })
				.Select(line => NormalizeComponent(line))
				.ToArray();
			string[] launchers = packagesOutput.Split(new char[] { '\n' })
				.Select(line => TrimInput(line))
				.ToArray();
			if (info.IsX98S500)
			{
				return packages
					.Where(component => DeviceRules.IsRestorableComponent(component))
					.Where(component => launchers.Contains("package:" + component.Split(new char[] { '/' })[0]))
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
			return candidates
				.Where(component => packages.Contains(component) && launchers.Contains("package:" + component.Split(new char[] { '/' })[0]))
				.ToArray();
		}
	}
}
