/*
 * Waits for and repairs Android device state over adb during setup. One method polls up to fifteen
 * times, a second apart, until the remote-key accessibility services are bound, and throws
 * IOException if they never are. The other restores the saved stock home activity when the system
 * resolver chooser is current. It acts only during the journal's "preparing" phase, checking the
 * saved snapshot, package state and result along the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeviceSetup;

namespace DeviceSetup {
	public sealed partial class AdbController {
		internal async Task WaitForRemoteKeysAsync(bool homeServiceOnly) {
			DeviceProfile profile = await GetDeviceAsync();
			bool homeOnly = profile.HomeOnly;
			for (int attempt = 0; attempt < 15; attempt++) {
				if (homeOnly) {
					string desktopStatus = await CallHandoverAsync("desktop-status", new string[0]);
					string[] services = (await RunAdbAsync(new string[]
					{
						"settings",
						"get",
						"secure",
						"enabled_accessibility_services"
					})).Trim().Split(new char[]
					{
						':'
					});
					// Home-only profiles pass only when remoteBound is "true", the home keys
					// service is in the colon-separated enabled list, and neither spelling of the
					// movie-panel service is present.
					if (ExtractField(desktopStatus, "remoteBound") == "true" && services.Contains("info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService") && !services.Contains("info.lanbera.g2svision/info.lanbera.g2svision.MoviePanelKeysService") && !services.Contains("info.lanbera.g2svision/.MoviePanelKeysService")) {
						return;
					}
				}
				string accessibilityDump = await RunAdbAsync(new string[]
				{
					"dumpsys",
					"accessibility"
				});
				// Home-only profiles still fetch this dump but never pass here, so they can only
				// exit through the check above.
				if (!homeOnly && DeviceRules.IsRemoteKeysBound(accessibilityDump, homeServiceOnly)) {
					return;
				}
				await Task.Delay(1000);
			}
			throw new IOException(Localizer.GetMessage("Android не привязал службы пульта. Проверьте специальные возможности и повторите установку."));
		}

		internal async Task RecoverStockHomeChooserAsync(DeviceProfile profile) {
			if ((!profile.KeepsStockPackages && !profile.IsTox3 && !profile.NativeUgoos) || this.Journal == null || this.Journal.Phase != "preparing") {
				return;
			}
			this.Journal.Snapshot.RequireStockHome();
			this.Journal.Snapshot.RequireSameDevice(profile);
			string currentHome = await ReadCurrentHomeAsync();
			if (currentHome != "android/com.android.internal.app.ResolverActivity") {
				return;
			}
			if (profile.ChecksFactoryHomes) {
				string[] factoryHomes = await ListFactoryHomesAsync(profile);
				// The saved home must still be among the factory homes before it is reapplied.
				if (!factoryHomes.Contains(this.Journal.Snapshot.Home)) {
					throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));
				}
			}
			string homePackage = this.Journal.Snapshot.Home.Split(new char[]
			{
				'/'
			})[0];
			int packageState = await ReadPackageStateAsync(homePackage);
			// Aborts if the home package's state differs from the snapshot, so a changed package
			// is not forced back as home.
			if (packageState != this.Journal.Snapshot.State) {
				throw new IOException("Stock HOME state changed while recovering chooser");
			}
			await RunAdbAsync("cmd", "package", "set-home-activity", "--user", "0", this.Journal.Snapshot.Home);
			string restoredHome = await ReadCurrentHomeAsync();
			if (restoredHome != this.Journal.Snapshot.Home) {
				throw new IOException("Stock HOME chooser recovery failed");
			}
		}
	}
}
