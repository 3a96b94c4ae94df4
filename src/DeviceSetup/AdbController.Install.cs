/*
 * Installs a replacement home launcher and its companion packages on an Android device over adb,
 * using a recovery journal so that an interrupted home switch can be rolled back. InstallAsync
 * reads a device profile, runs a file transfer through the adb object, and checks model
 * properties, firmware, setup state, SDK level and free space on /data; one group of profiles goes
 * to a separate module installer instead. It then finishes any interrupted switch recorded in an
 * earlier journal, creates or keeps a journal, installs the APKs, grants permissions and app ops,
 * and polls a handover service until control reports ready. The journal is marked "confirmed" only
 * after the home activity and remote services are verified; on any failure the error is logged,
 * the stock home may be restored, and the exception is rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceSetup
{
    public sealed partial class AdbController
    {
        /// <summary>
        /// The serial goes only to the file transfer, the journal's Endpoint and ReconnectAdbAsync;
        /// every other device call here takes no serial argument.
        /// </summary>
        public async Task InstallAsync(String serial)
        {
            DeviceProfile startInfo;
            DeviceProfile currentInfo;
            IFileTransfer guard;
            Boolean alreadyHome;
            String[] factoryHomes;
            String shellOutput;
            String[] columns;
            Int64 freeKb;
            String rollback;
            String systemPackages;
            String previousUsageMode;
            String packageName;
            String desktop;
            String status;
            String previousPhase;
            Boolean homeServiceOnly;
            Boolean remoteReady;
            Boolean usageGrantPending;
            Exception error;
            Boolean desktopSetupStarted;
            DateTime deadline;

            logger(Localizer.GetMessage("Проверка модели, прошивки и свободного места…"));
            startInfo = await GetDeviceAsync();
            // The journal path comes from the first profile read, so any saved journal is tied to
            // the device identity seen before changes are made.
            JournalPath = GetStateFilePath(startInfo);
            // The adb object must also implement IFileTransfer, otherwise installation stops
            // before anything on the device is touched.
            guard = adb as IFileTransfer;
            if (guard == null)
            {
                throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
            }
            await guard.TransferAsync(serial, startInfo, Path.Combine(stateDirectory, "logs"), logger);
            // Re-reads the device after the transfer and requires it to match the starting
            // profile, so a different device appearing mid-run aborts.
            startInfo.RequireSameDevice(await GetDeviceAsync());
            // An X3 profile must report platform X3 and ABI armeabi-v7a and must list the tv
            // launcher package for user 0; any mismatch throws before installing.
            if (startInfo.IsX3)
            {
                if (await GetPropAsync("ro.board.platform") != "X3")
                {
                    throw new IOException(Localizer.GetMessage("X3.Model"));
                }
                if (await GetPropAsync("ro.product.cpu.abi") != "armeabi-v7a")
                {
                    throw new IOException(Localizer.GetMessage("X3.Model"));
                }
                // pm output is split on CR and LF with blank entries dropped, and each line is
                // tested with IsTvLauncherPackage.
                if (!(await RunAdbAsync(new[] { "pm", "list", "packages", "--user", "0", "com.google.android.tvlauncher" })).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(IsTvLauncherPackage))
                {
                    throw new IOException(Localizer.GetMessage("X3.AtvRequired"));
                }
            }
            if (startInfo.IsAm9Pro)
            {
                if (await GetPropAsync("ro.board.platform") != "s6")
                {
                    throw new IOException(Localizer.GetMessage("Ugoos.Model"));
                }
                if (await GetPropAsync("ro.product.cpu.abi") != "arm64-v8a")
                {
                    throw new IOException(Localizer.GetMessage("Ugoos.Model"));
                }
            }
            // Profiles using the module path are handled entirely by InstallUgoosModuleAsync, so
            // none of the journal logic below runs for them.
            if (startInfo.UsesUgoosModule)
            {
                await InstallUgoosModuleAsync(startInfo, serial);
                return;
            }
            // An existing journal must belong to the same device. A phase of "switching" or
            // "recovery-required" means an earlier run stopped mid-switch, so the stock home is
            // restored first. For the W2 profile, a usage grant left pending is revoked and the
            // journal is saved.
            if (File.Exists(JournalPath))
            {
                Journal = RecoveryJournal.Load(JournalPath);
                Journal.Snapshot.RequireSameDevice(startInfo);
                if (Journal.Phase == "switching" || Journal.Phase == "recovery-required")
                {
                    logger(Localizer.GetMessage("Найдена прерванная замена HOME. Сначала восстанавливаю штатный экран…"));
                    await RestoreStockHomeAsync();
                }
                else if (startInfo.IsTanixW2 && Journal.W2UsageGrantPending)
                {
                    await RevokeUsageAsync();
                    Journal.Save(JournalPath);
                }
            }
            await RecoverStockHomeChooserAsync(startInfo);
            // The device is detected again after recovery, because the restore steps above can
            // change the current home.
            currentInfo = await DetectDeviceAsync();
            // When alreadyHome is true the run acts as an update: the original stock home comes
            // from the journal or the handover rollback record, not from the current home.
            alreadyHome = currentInfo.Home == DeviceRules.HomeActivityComponent;
            factoryHomes = null;
            // factoryHomes stays null unless ChecksFactoryHomes is set, which is why every later
            // Contains call on it is guarded by that same flag.
            if (currentInfo.ChecksFactoryHomes)
            {
                factoryHomes = await ListFactoryHomesAsync(currentInfo);
                if (currentInfo.IsTox1) currentInfo.Tox1FactoryHomes = factoryHomes;
                logger(String.Format(Localizer.GetMessage("Factory.Launchers"), currentInfo.IsTanixW2 ? currentInfo.DisplayName : currentInfo.IsX98S500 ? "X98 S500" : currentInfo.UgoosLabel, String.Join(", ", factoryHomes), currentInfo.Home));
                if (!alreadyHome && currentInfo.IsTanixW2 && !factoryHomes.Contains(currentInfo.Home)) throw new IOException(Localizer.GetMessage("W2.Stock") + " [w2_stock_home]");
                if (!alreadyHome && !factoryHomes.Contains(currentInfo.Home)) throw new IOException(Localizer.GetMessage(currentInfo.IsX98S500 ? "X98.Stock" : currentInfo.IsTox1 ? "TOX1.Stock" : "X2.Stock"));
            }
            if (currentInfo.IsTox3 && currentInfo.Home == "android/com.android.internal.app.ResolverActivity") throw new IOException(Localizer.GetMessage("TOX3.SelectStock"));
            if (currentInfo.X11) await CheckX11FirmwareAsync();
            // Both settings must read exactly "1" after trimming, otherwise setup is treated as
            // unfinished.
            if ((await RunAdbAsync(new[] { "settings", "get", "secure", "user_setup_complete" })).Trim() != "1" || (await RunAdbAsync(new[] { "settings", "get", "global", "device_provisioned" })).Trim() != "1") throw new IOException(Localizer.GetMessage("Сначала завершите первоначальную настройку Google TV на телевизоре."));
            if (ParseDeviceInt(await GetPropAsync("ro.build.version.sdk")) < 28) throw new IOException(Localizer.GetMessage("Нужен Android 9 или новее."));
            shellOutput = await RunAdbAsync(new[] { "df", "-k", "/data" });
            // Takes the last non-empty line of df -k and splits it on whitespace; zero-based
            // column 3 is available KB. Example: "/dev/block/dm-5 26000000 20000000 6000000 77%
            // /data" gives freeKb 6000000.
            columns = Regex.Split(shellOutput.Split('\n').Last(HasContent).Trim(), @"\s+");
            if (columns.Length < 4 || !Int64.TryParse(columns[3], out freeKb)) throw new IOException(Localizer.GetMessage("Не удалось проверить свободное место: ") + shellOutput);
            // 512 * 1024 = 524288 KB, so at least 512 MB must be free on /data.
            if (freeKb < 512 * 1024) throw new IOException(Localizer.GetMessage("На боксе нужно не менее 512 МБ свободного места. Освободите место и повторите."));
            // Already home with no journal: the stock home, state and recovery state are read back
            // from the handover service's rollback record and must pass RequireStockHome.
            if (alreadyHome && Journal == null)
            {
                rollback = await CallHandoverAsync("read-rollback", new String[0]);
                currentInfo.Home = ExtractField(rollback, "home"); currentInfo.State = ParseDeviceInt(ExtractField(rollback, "state")); currentInfo.RecoveryState = ParseDeviceInt(ExtractField(rollback, "recovery")); currentInfo.RequireStockHome();
            }
            // The saved stock home comes from the journal snapshot when one exists, and it must
            // still be one of the factory homes.
            if (currentInfo.ChecksFactoryHomes && alreadyHome) { DeviceProfile snapshot = Journal != null ? Journal.Snapshot : currentInfo; snapshot.RequireStockHome();
                logger(String.Format(Localizer.GetMessage("Factory.Saved"), snapshot.Home));
                if (!factoryHomes.Contains(snapshot.Home)) throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));
                if (currentInfo.IsTox1) snapshot.Tox1FactoryHomes = factoryHomes;
            }
            // On a fresh switch the current home must be a stock home; the setup recovery activity
            // is rejected with its own tag.
            if (!alreadyHome) { if (currentInfo.Home == "com.google.android.tungsten.setupwraith/.RecoveryActivity") throw new IOException(Localizer.GetMessage("Stock.SetupIncomplete") + " [stock_setup_incomplete]"); currentInfo.RequireStockHome();
                if (currentInfo.NativeUgoosVendorHome)
                {
                    // The -s flag limits the listing to system packages, so a user-installed copy
                    // of the vendor launcher does not pass.
                    systemPackages = await RunAdbAsync(new[] { "pm", "list", "packages", "-s", "--user", "0", "com.uapplication.launcher" });
                    if (!systemPackages.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(IsUappLauncherPackage)) throw new IOException(Localizer.GetMessage("Ugoos.Stock") + " [stock_not_system]");
                } }
            await options.ExecuteAsync(adb, logger);
            // The device identity is checked again after the options step and before network
            // changes.
            currentInfo.RequireSameDevice(await GetDeviceAsync());
            await FixNetworkAsync(currentInfo);
            // A fresh switch gets a new journal in phase "preparing" holding the snapshot,
            // endpoint, UTC start time in round-trip "o" format and the enabled accessibility
            // services. It is saved before any APK is installed. For W2 a previous usage mode from
            // an older journal is carried over.
            if (!alreadyHome)
            {
                previousUsageMode = currentInfo.IsTanixW2 && Journal != null ? Journal.W2PreviousUsageMode : null;
                Journal = new RecoveryJournal { Snapshot = currentInfo, Endpoint = serial, Phase = "preparing", StartedUtc = DateTime.UtcNow.ToString("o"), W2PreviousUsageMode = previousUsageMode, PreviousServices = (await RunAdbAsync(new[] { "settings", "get", "secure", "enabled_accessibility_services" })).Trim() };
                Journal.Save(JournalPath);
            }
            else if (Journal == null) { Journal = new RecoveryJournal { Snapshot = currentInfo, Endpoint = serial, Phase = "confirmed", StartedUtc = DateTime.UtcNow.ToString("o"), PreviousServices = (await RunAdbAsync(new[] { "settings", "get", "secure", "enabled_accessibility_services" })).Trim() }; Journal.Save(JournalPath); }
            // The exception is kept in error so the code after the try can choose whether to roll
            // back before rethrowing.
            error = null;
            desktopSetupStarted = false;
            try
            {
                await InstallApkAsync(kit.Manifest.home);
                await options.ExecuteAlternateAsync(currentAdb, logger);
                logger(Localizer.GetMessage("Установка компонентов. Новые версии и данные остаются на месте…"));
                var components = kit.Manifest.components;
                for (Int32 count = 0; count < components.Length; count++)
                {
                    var component = components[count];
                    // HomeOnly profiles skip the g2svision component; its permission grants and
                    // app ops below are skipped as well.
                    if (currentInfo.HomeOnly && component.packageName == "info.lanbera.g2svision") continue;
                    await InstallApkAsync(component);
                }
                logger(Localizer.GetMessage("Настройка разрешений и кнопок пульта…"));
                Boolean grantListings = true;
                // On IsAm6 or factory-home profiles, READ_TV_LISTINGS is granted only if the
                // platform lists that permission; other profiles always grant it.
                if (currentInfo.IsAm6 || currentInfo.ChecksFactoryHomes)
                {
                    String permissions = await RunAdbAsync(new[] { "pm", "list", "permissions" });
                    grantListings = permissions.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(IsReadTvListingsPermission);
                }
                if (grantListings) await GrantPermissionAsync("info.lanbera.home", "android.permission.READ_TV_LISTINGS");
                await GrantPermissionAsync("info.lanbera.home", "android.permission.WRITE_SECURE_SETTINGS");
                if (!currentInfo.HomeOnly) await GrantPermissionAsync("info.lanbera.g2svision", "android.permission.WRITE_SECURE_SETTINGS");
                String[] packages = currentInfo.HomeOnly
                    ? new[] { "info.lanbera.home" }
                    : new[] { "info.lanbera.home", "info.lanbera.g2svision" };
                for (Int32 index = 0; index < packages.Length; index++)
                {
                    packageName = packages[index];
                    await AllowAppOpAsync(packageName, "SYSTEM_ALERT_WINDOW");
                    // ACCESS_RESTRICTED_SETTINGS is allowed only on SDK 33 or newer; the SDK
                    // property is read again for each package.
                    if (ParseDeviceInt(await GetPropAsync("ro.build.version.sdk")) >= 33) await AllowAppOpAsync(packageName, "ACCESS_RESTRICTED_SETTINGS");
                }
                await AllowAppOpAsync("info.lanbera.home", "REQUEST_INSTALL_PACKAGES");
                await RunAdbAsync(new[] { "appops", "write-settings" });
                await WakeDeviceAsync();
                // On Sk1 the launcher is not started while the window dump shows the USB debugging
                // prompt.
                if (!currentInfo.IsSk1 || !IsUsbDebuggingPrompt(await RunAdbAsync(new[] { "dumpsys", "window" })))
                {
                    await StartLanberaHomeAsync();
                }
                logger(Localizer.GetMessage("Активация управления. Если телевизор запросит разрешение отладки ещё раз, отметьте «Всегда разрешать» и подтвердите."));
                desktopSetupStarted = true;

                // Polls with a 150 s deadline, checked before each 2 s wait; when status reports
                // "error" it waits 1 s and issues desktop-setup again. On timeout the last detail
                // field is added to the message.
                deadline = DateTime.UtcNow.AddSeconds(150);
                desktop = await CallHandoverAsync("desktop-setup", new String[0]);
                while (ExtractField(desktop, "state") != "ready")
                {
                    if (DateTime.UtcNow > deadline) throw new IOException(Localizer.GetMessage("Локальное управление не активировано. Подтвердите отладку на ТВ и повторите установку. ") + ExtractField(desktop, "detail"));
                    await Task.Delay(2000);
                    desktop = await CallHandoverAsync("desktop-status", new String[0]);
                    if (ExtractField(desktop, "state") == "error") {
                        await Task.Delay(1000);
                        desktop = await CallHandoverAsync("desktop-setup", new String[0]);
                    }
                }
                // homeServiceOnly is true for HomeOnly profiles or when the handover reports
                // nativeBlue, and it selects which accessibility and remote-key checks run.
                homeServiceOnly = currentInfo.HomeOnly || ExtractField(desktop, "nativeBlue") == "true";
                await EnableAccessibilityAsync(currentInfo, homeServiceOnly, false);
                await WaitForRemoteKeysAsync(homeServiceOnly);
                // An update leaves the journal's stock home untouched and only restarts the
                // launcher; a fresh install performs the home switch.
                if (alreadyHome) { logger(Localizer.GetMessage("Лаунчер обновлён; исходный журнал восстановления сохранён.")); await StartLanberaHomeAsync(); } else await SwitchHomeAsync();
                if (await ReadCurrentHomeAsync() != DeviceRules.HomeActivityComponent) throw new IOException(Localizer.GetMessage("Android не сохранил LANBERA Home главным экраном."));
                await WaitForRemoteKeysAsync(homeServiceOnly);
                status = await CallHandoverAsync("desktop-status", new String[0]);
                // For W2 the remote counts as ready only if overlay, remoteBound and activated are
                // all "true"; other profiles need watcher "true".
                remoteReady = currentInfo.IsTanixW2 ? ExtractField(status, "overlay") == "true" && ExtractField(status, "remoteBound") == "true" && ExtractField(status, "activated") == "true" : ExtractField(status, "watcher") == "true";
                if (ExtractField(status, "state") != "ready" || ExtractField(status, "service") != "true" || !remoteReady) throw new IOException(Localizer.GetMessage("Служба локального управления потеряла соединение. ") + ExtractField(status, "detail"));
                if (currentInfo.IsTanixW2) await AllowUsageAsync();
                // The prior phase and pending flag are kept so that a failed save restores them in
                // memory, and the catch block then sees the journal as it was before.
                previousPhase = Journal.Phase;
                usageGrantPending = Journal.W2UsageGrantPending;
                Journal.Phase = "confirmed";
                Journal.Error = "";
                Journal.W2UsageGrantPending = false;
                try { Journal.Save(JournalPath); } catch { Journal.Phase = previousPhase; Journal.W2UsageGrantPending = usageGrantPending; throw; }
                logger(Localizer.GetMessage("ГОТОВО. LANBERA Home, компоненты, локальное управление и службы пульта проверены. Журнал восстановления сохранён."));
            }
            catch (Exception ex)
            {
                error = ex;
                logger(Localizer.GetMessage("Причина остановки: ") + ex.Message);
            }
            if (error != null)
            {
                // For a W2 update with a usage grant still pending, the device is reconnected and
                // re-checked, the grant is revoked, and the journal is saved.
                if (currentInfo.IsTanixW2 && alreadyHome && Journal.W2UsageGrantPending) { await ReconnectAdbAsync(serial); currentInfo.RequireSameDevice(await GetDeviceAsync()); await RevokeUsageAsync(); Journal.Save(JournalPath); }
                // On G2 or X11, a failure after desktop setup began on a fresh install moves
                // "preparing" to "recovery-required", so the rollback below runs.
                if (currentInfo.G2 || currentInfo.X11) if (desktopSetupStarted && !alreadyHome && Journal != null && Journal.Phase == "preparing") Journal.Phase = "recovery-required";
                // Records the error and saves, ignoring IOException so the restore is still tried;
                // if reconnecting or restoring fails, the new exception carries the original error
                // as its inner exception.
                if (Journal != null && (Journal.Phase == "switching" || Journal.Phase == "recovery-required")) { Journal.Error = error.Message; Journal.Phase = "recovery-required"; try { Journal.Save(JournalPath); } catch (IOException) { } try { await ReconnectAdbAsync(serial); await RestoreStockHomeAsync(); } catch (Exception failure) { throw new IOException(Localizer.GetMessage("Установка прервана. Автоматический откат не завершён. Подключите бокс и нажмите «Вернуть штатный HOME» на этом ПК. ") + failure.Message, error); } }
                // throw error rethrows the stored exception object, so its stack trace now starts
                // from this line.
                throw error;
            }
        }
    }
}
