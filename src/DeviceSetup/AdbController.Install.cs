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
        public async Task InstallAsync(String serial)
        {
            DeviceProfile startInfo;
            DeviceProfile currentInfo;
            IFileTransfer component;
            Boolean ok2;
            String[] commands;
            String shellOutput;
            String[] lines;
            Int64 timeoutTicks;
            String activityName;
            String packageLabel;
            String windowText;
            String focusLine;
            String target;
            String detail;
            String extra;
            Boolean flagA;
            Boolean flagB;
            Boolean flagC;
            Exception error;
            Boolean cancelled;
            DateTime startedAt;

            logger(Localizer.GetMessage("Проверка модели, прошивки и свободного места…"));
            startInfo = await GetDeviceAsync();
            JournalPath = GetStateFilePath(startInfo);
            component = adb as IFileTransfer;
            if (component == null)
            {
                throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
            }
            await component.TransferAsync(serial, startInfo, Path.Combine(stateDirectory, "logs"), logger);
            startInfo.RequireSameDevice(await GetDeviceAsync());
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
            if (startInfo.UsesUgoosModule)
            {
                await InstallUgoosModuleAsync(startInfo, serial);
                return;
            }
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
            currentInfo = await DetectDeviceAsync();
            ok2 = currentInfo.Home == "info.lanbera.home/.MainActivity";
            commands = null;
            if (currentInfo.ChecksFactoryHomes)
            {
                commands = await ListFactoryHomesAsync(currentInfo);
                if (currentInfo.IsTox1) currentInfo.Tox1FactoryHomes = commands;
                logger(String.Format(Localizer.GetMessage("Factory.Launchers"), currentInfo.IsTanixW2 ? currentInfo.DisplayName : currentInfo.IsX98S500 ? "X98 S500" : currentInfo.UgoosLabel, String.Join(", ", commands), currentInfo.Home));
                if (!ok2 && currentInfo.IsTanixW2 && !commands.Contains(currentInfo.Home)) throw new IOException(Localizer.GetMessage("W2.Stock") + " [w2_stock_home]");
                if (!ok2 && !commands.Contains(currentInfo.Home)) throw new IOException(Localizer.GetMessage(currentInfo.IsX98S500 ? "X98.Stock" : currentInfo.IsTox1 ? "TOX1.Stock" : "X2.Stock"));
            }
            if (currentInfo.IsTox3 && currentInfo.Home == "android/com.android.internal.app.ResolverActivity") throw new IOException(Localizer.GetMessage("TOX3.SelectStock"));
            if (currentInfo.X11) await CheckX11FirmwareAsync();
            if ((await RunAdbAsync(new[] { "settings", "get", "secure", "user_setup_complete" })).Trim() != "1" || (await RunAdbAsync(new[] { "settings", "get", "global", "device_provisioned" })).Trim() != "1") throw new IOException(Localizer.GetMessage("Сначала завершите первоначальную настройку Google TV на телевизоре."));
            if (ParseDeviceInt(await GetPropAsync("ro.build.version.sdk")) < 28) throw new IOException(Localizer.GetMessage("Нужен Android 9 или новее."));
            shellOutput = await RunAdbAsync(new[] { "df", "-k", "/data" });
            lines = Regex.Split(shellOutput.Split('\n').Last(HasContent).Trim(), @"\s+");
            if (lines.Length < 4 || !Int64.TryParse(lines[3], out timeoutTicks)) throw new IOException(Localizer.GetMessage("Не удалось проверить свободное место: ") + shellOutput);
            if (timeoutTicks < 512 * 1024) throw new IOException(Localizer.GetMessage("На боксе нужно не менее 512 МБ свободного места. Освободите место и повторите."));
            if (ok2 && Journal == null)
            {
                activityName = await CallHandoverAsync("read-rollback", new String[0]);
                currentInfo.Home = ExtractField(activityName, "home"); currentInfo.State = ParseDeviceInt(ExtractField(activityName, "state")); currentInfo.RecoveryState = ParseDeviceInt(ExtractField(activityName, "recovery")); currentInfo.RequireStockHome();
            }
            if (currentInfo.ChecksFactoryHomes && ok2) { DeviceProfile snapshot = Journal != null ? Journal.Snapshot : currentInfo; snapshot.RequireStockHome();
                logger(String.Format(Localizer.GetMessage("Factory.Saved"), snapshot.Home));
                if (!commands.Contains(snapshot.Home)) throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));
                if (currentInfo.IsTox1) snapshot.Tox1FactoryHomes = commands;
            }
            if (!ok2) { if (currentInfo.Home == "com.google.android.tungsten.setupwraith/.RecoveryActivity") throw new IOException(Localizer.GetMessage("Stock.SetupIncomplete") + " [stock_setup_incomplete]"); currentInfo.RequireStockHome();
                if (currentInfo.NativeUgoosVendorHome)
                {
                    packageLabel = await RunAdbAsync(new[] { "pm", "list", "packages", "-s", "--user", "0", "com.uapplication.launcher" });
                    if (!packageLabel.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(IsUappLauncherPackage)) throw new IOException(Localizer.GetMessage("Ugoos.Stock") + " [stock_not_system]");
                } }
            await options.ExecuteAsync(adb, logger);
            currentInfo.RequireSameDevice(await GetDeviceAsync());
            await FixNetworkAsync(currentInfo);
            if (!ok2)
            {
                windowText = currentInfo.IsTanixW2 && Journal != null ? Journal.W2PreviousUsageMode : null;
                Journal = new RecoveryJournal { Snapshot = currentInfo, Endpoint = serial, Phase = "preparing", StartedUtc = DateTime.UtcNow.ToString("o"), W2PreviousUsageMode = windowText, PreviousServices = (await RunAdbAsync(new[] { "settings", "get", "secure", "enabled_accessibility_services" })).Trim() };
                Journal.Save(JournalPath);
            }
            else if (Journal == null) { Journal = new RecoveryJournal { Snapshot = currentInfo, Endpoint = serial, Phase = "confirmed", StartedUtc = DateTime.UtcNow.ToString("o"), PreviousServices = (await RunAdbAsync(new[] { "settings", "get", "secure", "enabled_accessibility_services" })).Trim() }; Journal.Save(JournalPath); }
            error = null;
            cancelled = false;
            try
            {
                await InstallApkAsync(kit.Manifest.home);
                await options.ExecuteAlternateAsync(currentAdb, logger);
                logger(Localizer.GetMessage("Установка компонентов. Новые версии и данные остаются на месте…"));
                var records = kit.Manifest.components;
                for (Int32 count = 0; count < records.Length; count++)
                {
                    var item = records[count];
                    if (currentInfo.HomeOnly && item.packageName == "info.lanbera.g2svision") continue;
                    await InstallApkAsync(item);
                }
                logger(Localizer.GetMessage("Настройка разрешений и кнопок пульта…"));
                Boolean grantListings = true;
                if (currentInfo.IsAm6 || currentInfo.ChecksFactoryHomes)
                {
                    String permissions = await RunAdbAsync(new[] { "pm", "list", "permissions" });
                    grantListings = permissions.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(IsReadTvListingsPermission);
                }
                if (grantListings) await GrantPermissionAsync("info.lanbera.home", "android.permission.READ_TV_LISTINGS");
                await GrantPermissionAsync("info.lanbera.home", "android.permission.WRITE_SECURE_SETTINGS");
                if (!currentInfo.HomeOnly) await GrantPermissionAsync("info.lanbera.g2svision", "android.permission.WRITE_SECURE_SETTINGS");
                String[] items = currentInfo.HomeOnly
                    ? new[] { "info.lanbera.home" }
                    : new[] { "info.lanbera.home", "info.lanbera.g2svision" };
                for (Int32 index = 0; index < items.Length; index++)
                {
                    focusLine = items[index];
                    await AllowAppOpAsync(focusLine, "SYSTEM_ALERT_WINDOW");
                    if (ParseDeviceInt(await GetPropAsync("ro.build.version.sdk")) >= 33) await AllowAppOpAsync(focusLine, "ACCESS_RESTRICTED_SETTINGS");
                }
                await AllowAppOpAsync("info.lanbera.home", "REQUEST_INSTALL_PACKAGES");
                await RunAdbAsync(new[] { "appops", "write-settings" });
                await WakeDeviceAsync();
                if (!currentInfo.IsSk1 || !IsUsbDebuggingPrompt(await RunAdbAsync(new[] { "dumpsys", "window" })))
                {
                    await StartLanberaHomeAsync();
                }
                logger(Localizer.GetMessage("Активация управления. Если телевизор запросит разрешение отладки ещё раз, отметьте «Всегда разрешать» и подтвердите."));
                cancelled = true;

                startedAt = DateTime.UtcNow.AddSeconds(150);
                target = await CallHandoverAsync("desktop-setup", new String[0]);
                while (ExtractField(target, "state") != "ready")
                {
                    if (DateTime.UtcNow > startedAt) throw new IOException(Localizer.GetMessage("Локальное управление не активировано. Подтвердите отладку на ТВ и повторите установку. ") + ExtractField(target, "detail"));
                    await Task.Delay(2000);
                    target = await CallHandoverAsync("desktop-status", new String[0]);
                    if (ExtractField(target, "state") == "error") {
                        await Task.Delay(1000);
                        target = await CallHandoverAsync("desktop-setup", new String[0]);
                    }
                }
                flagA = currentInfo.HomeOnly || ExtractField(target, "nativeBlue") == "true";
                await EnableAccessibilityAsync(currentInfo, flagA, false);
                await WaitForRemoteKeysAsync(flagA);
                if (ok2) { logger(Localizer.GetMessage("Лаунчер обновлён; исходный журнал восстановления сохранён.")); await StartLanberaHomeAsync(); } else await SwitchHomeAsync();
                if (await ReadCurrentHomeAsync() != "info.lanbera.home/.MainActivity") throw new IOException(Localizer.GetMessage("Android не сохранил LANBERA Home главным экраном."));
                await WaitForRemoteKeysAsync(flagA);
                detail = await CallHandoverAsync("desktop-status", new String[0]);
                flagB = currentInfo.IsTanixW2 ? ExtractField(detail, "overlay") == "true" && ExtractField(detail, "remoteBound") == "true" && ExtractField(detail, "activated") == "true" : ExtractField(detail, "watcher") == "true";
                if (ExtractField(detail, "state") != "ready" || ExtractField(detail, "service") != "true" || !flagB) throw new IOException(Localizer.GetMessage("Служба локального управления потеряла соединение. ") + ExtractField(detail, "detail"));
                if (currentInfo.IsTanixW2) await AllowUsageAsync();
                extra = Journal.Phase;
                flagC = Journal.W2UsageGrantPending;
                Journal.Phase = "confirmed";
                Journal.Error = "";
                Journal.W2UsageGrantPending = false;
                try { Journal.Save(JournalPath); } catch { Journal.Phase = extra; Journal.W2UsageGrantPending = flagC; throw; }
                logger(Localizer.GetMessage("ГОТОВО. LANBERA Home, компоненты, локальное управление и службы пульта проверены. Журнал восстановления сохранён."));
            }
            catch (Exception ex)
            {
                error = ex;
                logger(Localizer.GetMessage("Причина остановки: ") + ex.Message);
            }
            if (error != null)
            {
                if (currentInfo.IsTanixW2 && ok2 && Journal.W2UsageGrantPending) { await ReconnectAdbAsync(serial); currentInfo.RequireSameDevice(await GetDeviceAsync()); await RevokeUsageAsync(); Journal.Save(JournalPath); }
                if (currentInfo.G2 || currentInfo.X11) if (cancelled && !ok2 && Journal != null && Journal.Phase == "preparing") Journal.Phase = "recovery-required";
                if (Journal != null && (Journal.Phase == "switching" || Journal.Phase == "recovery-required")) { Journal.Error = error.Message; Journal.Phase = "recovery-required"; try { Journal.Save(JournalPath); } catch (IOException) { } try { await ReconnectAdbAsync(serial); await RestoreStockHomeAsync(); } catch (Exception failure) { throw new IOException(Localizer.GetMessage("Установка прервана. Автоматический откат не завершён. Подключите бокс и нажмите «Вернуть штатный HOME» на этом ПК. ") + failure.Message, error); } }
                throw error;
            }
        }
    }
}
