/*
 * Switches the device's default home to the new home activity and waits for the user to confirm it
 * on the TV. It first checks that the saved snapshot, the device and the current home still match.
 * Then it writes the journal's "switching" phase, hands the rollback data to the handover,
 * disables stock packages and sets the new home. Finally it polls the handover until a
 * confirmation carrying this run's nonce arrives. EnableAutomaticTimeAsync turns on network time
 * and only logs if that fails.
 */
namespace DeviceSetup;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
public sealed partial class AdbController {
	async Task SwitchHomeAsync() {
	var device = await GetDeviceAsync();
	await RecoverStockHomeChooserAsync(device);
	Journal.Snapshot.RequireStockHome();
	var snapshot = Journal.Snapshot;
	snapshot.RequireSameDevice(await DetectDeviceAsync());
	// The saved home must still be installed, but only when the snapshot asks for factory homes to
	// be checked.
	if (Journal.Snapshot.ChecksFactoryHomes) {
	var homes = await ListFactoryHomesAsync(Journal.Snapshot);
	if (!homes.Contains(Journal.Snapshot.Home)) {throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));}}
	var currentHome = await ReadCurrentHomeAsync();
	if (currentHome != Journal.Snapshot.Home) {throw new IOException(Localizer.GetMessage("Главный экран изменился во время установки. Переключение отменено."));}
	await WakeDeviceAsync();
	await StartLanberaHomeAsync();
	var windowDump = await RunAdbAsync(new[] { "dumpsys", "window" });
	// The new home must hold window focus before any package is changed.
	if (!Regex.IsMatch(windowDump, "mCurrentFocus=.*info\\.lanbera\\.home/info\\.lanbera\\.home\\.MainActivity")) {throw new IOException(Localizer.GetMessage("LANBERA Home не появился на экране."));}
	// The phase is saved before anything is disabled, so the journal on disk shows the switch as
	// in progress.
	Journal.Phase = "switching";
	Journal.Save(JournalPath);
	logger(Localizer.GetMessage("Переключаю главный экран. Журнал восстановления сохранён."));
	var profile = Journal.Snapshot;
	await CallHandoverAsync("prepare-rollback", new[] { "--extra", "home:s:" + profile.Home, "--extra", "state:i:" + profile.State, "--extra", "recovery:i:" + profile.RecoveryState });
	// The package is the part before the slash, so "a.b/a.b.Main" gives "a.b".
	if (!profile.KeepsStockPackages && (!profile.NativeUgoos || profile.IsX3)) {
	await RunAdbAsync(new[] { "pm", "disable-user", "--user", "0", profile.Home.Split('/')[0] });
	}
	// The setup package is disabled only when RecoveryState is 0 or 1.
	if (!profile.KeepsStockPackages && !profile.NativeUgoos && profile.RecoveryState >= 0 && profile.RecoveryState <= 1) {await RunAdbAsync(new[] { "pm", "disable-user", "--user", "0", "com.google.android.tungsten.setupwraith" });}
	await RunAdbAsync(new[] { "cmd", "package", "set-home-activity", "--user", "0", DeviceRules.HomeActivityComponent });
	if (await ReadCurrentHomeAsync() != DeviceRules.HomeActivityComponent) {
	throw new IOException(Localizer.GetMessage("Новый HOME не закрепился."));
	}
	// A confirmation counts only if it echoes this nonce, so a stale confirmation from an earlier
	// begin is ignored.
	var nonce = Guid.NewGuid().ToString("N");
	if (AutoKeepHome) {await CallHandoverAsync("begin", new[] { "--arg", nonce, "--extra", "autoKeep:b:true" });} else {await CallHandoverAsync("begin", new[] { "--arg", nonce });}
	await StartLanberaHomeAsync();
	if (AutoKeepHome) { logger(Localizer.GetMessage("Handover.AutoKeep")); }
	else { logger(Localizer.GetMessage("На телевизоре нажмите «Оставить» в течение 60 секунд. Без подтверждения будет возвращён штатный HOME.")); }
	// Polling runs once per second for 55 seconds, just inside the 60 seconds shown to the user.
	var deadline = DateTime.UtcNow.AddSeconds(55);
	while (DateTime.UtcNow < deadline) {
	var response = await CallHandoverAsync("status", new string[0]);
	if (ExtractField(response, "confirmed") == "true" && ExtractField(response, "nonce") == nonce) {return;}
	await Task.Delay(1000);
	}
	throw new IOException(Localizer.GetMessage("Новый экран не подтверждён на телевизоре."));
	}
	/// <summary>
	/// Any failure, including a readback other than "1", is logged with its exception type and
	/// never rethrown.
	/// </summary>
	async Task EnableAutomaticTimeAsync() {
	try {
	await RunAdbAsync(new[] { "settings", "put", "global", "auto_time", "1" });
	var value = await RunAdbAsync(new[] { "settings", "get", "global", "auto_time" });
	if (value.Trim() != "1") {throw new IOException("Automatic time readback failed");}
	logger(Localizer.GetMessage("Restore.TimeEnabled"));
	} catch (Exception ex) {
	logger(Localizer.GetMessage("Restore.TimePending") + " [" + ex.GetType().Name + "]");
	}
	}
}
