/*
 * Checks that an attached Ugoos Android 14 box is ready for setup, and reboots it while waiting
 * for it to return. VerifyUgoos14Async checks the model properties, root, the Magisk version,
 * installed modules and the stock launcher, then copies the ATV-base verdict to the caller's
 * profile. RebootAndReconnectAsync compares kernel boot IDs to tell a real reboot from a stale
 * connection, and sets Reconnecting while the box is away.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DeviceSetup {
	public sealed partial class AdbController {
		internal async Task VerifyUgoos14Async(DeviceProfile info, bool forceCheck = true) {
			DeviceProfile device = await GetDeviceAsync();
			info.RequireSameDevice(device);
			// The board must be s6 on the AM9 Pro and s7d on other models, and the AM9 Pro must
			// also report the arm64-v8a ABI.
			if (!device.IsUgoos14 ||
				await GetPropAsync("ro.build.version.release") != "14" ||
				await GetPropAsync("ro.board.platform") != (device.IsAm9Pro ? "s6" : "s7d") ||
				(device.IsAm9Pro && await GetPropAsync("ro.product.cpu.abi") != "arm64-v8a"))
				throw new IOException(Localizer.GetMessage("Ugoos.Model"));
			// su runs under timeout with stdin from /dev/null so a root prompt cannot hang; only
			// output containing uid=0( counts as root.
			if (!(await adb.RunAsync(25000, "shell",
				"timeout 20 su -c id </dev/null || echo TZ_NO_ROOT")).Contains("uid=0(")) throw new NotReadyException();
			string magiskVersion = await adb.RunAsync(15000, "shell",
				"timeout 10 su -c 'magisk -V' </dev/null || echo TZ_NO_MAGISK");
			int version;
			// The fallback echo or any non-numeric text fails parsing; for example 27000 passes
			// and 25400 fails.
			if (!int.TryParse(magiskVersion.Trim(), out version) || version < 26000) throw new NotReadyException();
			// The probe flags as conflicts any pending module update except lanbera_ugoos14_home,
			// any other module without a disable file, and ugoos-atv if it has a disable, remove,
			// skip_mount or update flag. With ugoos-atv it prints hashes of four files, or
			// missing; without it, it reports an orphan reset script.
			string baseProbe = await adb.RunAsync(25000, "shell", "timeout 20 su -c '" +
				"echo TZ_BASE_V1;\n" +
				"for d in /data/adb/modules_update/*; do\n" +
				" [ -d \"$d\" ] || continue;\n" +
				" [ \"${d##*/}\" = lanbera_ugoos14_home ] || echo conflict:${d##*/};\n" +
				"done;\n" +
				"for d in /data/adb/modules/*; do\n" +
				" [ -d \"$d\" ] || continue;\n" +
				" case \"${d##*/}\" in\n" +
				" lanbera_ugoos14_home) continue;;\n" +
				" ugoos-atv) for flag in disable remove skip_mount update; do" +
				" [ ! -e \"$d/$flag\" ] || echo conflict:ugoos-atv; done;;\n" +
				" *) [ -f \"$d/disable\" ] || echo conflict:${d##*/};;\n" +
				" esac;\n" +
				"done;\n" +
				"if [ -d /data/adb/modules/ugoos-atv ]; then\n" +
				" echo atv29;\n" +
				" for f in /data/adb/modules/ugoos-atv/module.prop /data/adb/modules/ugoos-atv/service.sh /data/adb/modules/ugoos-atv/system.prop /data/adb/service.d/ugoos-aosp-reset.sh; do\n" +
				"  if [ -f \"$f\" ] && [ ! -L \"$f\" ]; then set -- $(sha256sum \"$f\"); echo \"$1\"; else echo missing; fi;\n" +
				" done;\n" +
				"else\n" +
				" [ ! -e /data/adb/service.d/ugoos-aosp-reset.sh ] || echo orphan-reset;\n" +
				" echo native;\n" +
				"fi;\n" +
				"echo TZ_BASE_END".Replace("\r", "") + "' </dev/null");
			device.UgoosAtv = ProbeValidator.ValidateProbeOutput(baseProbe);
			// The ATV base is accepted only on the X5M.
			if (device.UgoosAtv && !device.IsX5m) throw new IOException(Localizer.GetMessage("Ugoos.BaseUnknown"));
			// StockHome holds package/activity, so the package is the text before the first slash.
			string stockPackage = device.StockHome.Split('/')[0];
			if (!device.UgoosAtv && (device.IsSk4 || device.IsX5m)) {
				string systemPackages = await RunAdbAsync("pm", "list", "packages", "-s", "--user", "0", stockPackage);
				string packageDump = await RunAdbAsync("dumpsys", "package", stockPackage);
				// Native SK4 and X5M boxes need the package listed as a system package for user 0,
				// and a dumpsys line accepted by IsUlauncherCodePath.
				if (!systemPackages.Split('\n').Any(l => l.Trim().Split(':').Any(x => x.Trim() == stockPackage)) ||
					!packageDump.Split('\n').Any(IsUlauncherCodePath))
					throw new IOException(Localizer.GetMessage("Ugoos.Stock"));
			} else {
				// Every other case only requires the package to be a system package.
				string systemPackages = await RunAdbAsync("pm", "list", "packages", "-s", "--user", "0", stockPackage);
				if (!systemPackages.Split('\n').Any(l => l.Trim().Split(':').Any(x => x.Trim() == stockPackage)))
					throw new IOException(Localizer.GetMessage("Ugoos.Stock") + " [stock_not_system]");
			}
			if (!await IsStockHomeResolvedAsync(device)) throw new IOException(Localizer.GetMessage("Ugoos.Stock") + " [stock_home_not_resolved]");
			if (forceCheck && device.UgoosAtv && !await HasLeanbackLauncherAsync()) throw new IOException(Localizer.GetMessage("Ugoos.AtvStore"));
			// The caller's profile gets UgoosAtv only after every check has passed.
			info.UgoosAtv = device.UgoosAtv;
			logger(device.UgoosLabel + " · " + Localizer.GetMessage(device.UgoosAtv ? "Ugoos.BaseAtv" : "Ugoos.BaseNative"));
		}
		async Task RebootAndReconnectAsync(DeviceProfile profile, string address) {
			// Each boot gets a new random boot_id, so a changed value proves the box restarted.
			string bootId = (await RunAdbAsync("cat", "/proc/sys/kernel/random/boot_id")).Trim();
			Guid before;
			if (!Guid.TryParse(bootId, out before)) throw new IOException("Missing boot ID");
			logger(Localizer.GetMessage("Ugoos.Reboot"));
			Reconnecting = true;
			// An IOException from reboot is ignored because the connection can drop during the
			// command.
			try { await adb.RunAsync(12000, "reboot"); } catch (IOException) { }
			DateTime deadline = DateTime.UtcNow.AddMinutes(4);
			await Task.Delay(3000);
			// Every 3 seconds, for up to 4 minutes, the loop reconnects and waits for a new boot
			// ID and sys.boot_completed=1, then checks that it is the same device.
			while (true) {
				try {
					await adb.RunAsync(7000, "connect", address);
					string bootIdNow = (await RunAdbAsync("cat", "/proc/sys/kernel/random/boot_id")).Trim();
					Guid after;
					if (Guid.TryParse(bootIdNow, out after) && after != before &&
						await GetPropAsync("sys.boot_completed") == "1") {
						profile.RequireSameDevice(await GetDeviceAsync());
						Reconnecting = false;
						break;
					}
				} catch (IOException) { }
				if (DateTime.UtcNow >= deadline) throw new IOException(Localizer.GetMessage("Ugoos.Reconnect"));
				await Task.Delay(3000);
			}
		}
	}
}
