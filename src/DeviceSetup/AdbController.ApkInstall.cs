/*
 * Grants a usage-access setting on a connected device and later restores it, keeping the earlier
 * mode in a saved journal. It also installs an APK only when the device lacks the same verified
 * build or a newer one. InstallApkAsync reads the installed versionCode from dumpsys and checks
 * the installed APK's SHA-256, either with a checksum computed on the device or by pulling a copy
 * and checking its signer. It then checks the local payload's hash before running adb install.
 * WaitForResultAsync watches the focused window during the install so a Play Protect prompt is
 * reported once. RevokeUsageAsync acts only after AllowUsageAsync has recorded a previous mode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceSetup {
    public sealed partial class AdbController {
        /// <summary>
        /// The old mode and the pending flag are saved to the journal file before the setting
        /// changes, so an interrupted run still knows what to restore. Nothing is written when the
        /// mode is already "allow".
        /// </summary>
        internal async Task AllowUsageAsync() {
            string usageMode = await ReadUsageModeAsync();
            if (usageMode != "allow") {
                Journal.W2PreviousUsageMode = usageMode;
                Journal.W2UsageGrantPending = true;
                Journal.Save(JournalPath);
                await SetUsageAccessAsync("allow");
            }
        }

        internal async Task RevokeUsageAsync() {
            if (Journal.W2PreviousUsageMode == null) {
                return;
            }
            // The current mode is read only while the home package is installed. Otherwise it
            // stays null, the setting is left alone, and only the journal fields are cleared in
            // memory.
            string currentMode = await IsHomeInstalledAsync() ? await ReadUsageModeAsync() : null;
            if (currentMode == "allow") {
                await SetUsageAccessAsync(Journal.W2PreviousUsageMode);
            }
            Journal.W2PreviousUsageMode = null;
            Journal.W2UsageGrantPending = false;
        }

        /// <summary>
        /// Each round waits up to delayMs. If the task is still running, the focused window is
        /// read, and an IOException from that read is ignored so polling goes on. The warning fires
        /// at most once, and the final await rethrows any failure of the task.
        /// </summary>
        internal static async Task<string> WaitForResultAsync(Task<string> task, Func<Task<string>> readFocus, Action<string> progress, string label, int delayMs) {
            bool warned = false;
            while (!task.IsCompleted) {
                Task finished = await Task.WhenAny(task, Task.Delay(delayMs));
                if (finished == task) {
                    break;
                }
                try {
                    string focus = await readFocus();
                    if (!task.IsCompleted && !warned && IsPlayProtectPrompt(focus)) {
                        warned = true;
                        progress(label + ": " + Localizer.GetMessage("Install.PlayProtect"));
                    }
                } catch (IOException) {
                }
            }
            return await task;
        }

        internal async Task InstallApkAsync(ApkInfo request) {
            string packageListOutput = await RunAdbAsync(new string[] { "pm", "list", "packages", "--user", "0", request.packageName });
            string[] packageLines = packageListOutput.Split('\n').Select(TrimLine).Where(IsNonEmpty).ToArray();
            // If any line fails the package-line check, the output can't be trusted, so the raw
            // text is thrown instead of being read as "not installed".
            if (packageLines.Any(IsNotPackageLine)) {
                throw new IOException("ADB package query: " + packageListOutput);
            }
            // The filter argument can also match other packages whose names contain it, so only an
            // exact "package:" line counts.
            bool isInstalled = packageLines.Contains("package:" + request.packageName);
            string dumpsysOutput = isInstalled
                ? await RunAdbAsync(new string[] { "dumpsys", "package", request.packageName })
                : "";
            Match versionMatch = Regex.Match(dumpsysOutput, "versionCode=(\\d+)");
            if (isInstalled && !versionMatch.Success) {
                throw new IOException(Localizer.GetMessage("Не найден APK установленного ") + request.label);
            }
            // A versionCode of 0 stands for "not installed", and then the installed-APK checks
            // below are skipped.
            long installedVersion = versionMatch.Success ? long.Parse(versionMatch.Groups[1].Value) : 0L;
            bool hashMatches = false;
            if (installedVersion > 0L) {
                string pathOutput = await RunAdbAsync(new string[] { "pm", "path", "--user", "0", request.packageName });
                string[] apkPaths = pathOutput.Split('\n').Where(IsPackageLine).Select(StripPackagePrefix).ToArray();
                // A base APK path is preferred when IsBaseApkPath finds one. Otherwise the first
                // listed path is used.
                string sourceApkPath = apkPaths.FirstOrDefault(IsBaseApkPath) ?? apkPaths.FirstOrDefault();
                if (sourceApkPath == null) {
                    throw new IOException(Localizer.GetMessage("Не найден APK установленного ") + request.label);
                }
                // The on-device checksum is tried only when the versions are equal and the path is
                // a strict absolute .apk path with no dot segments. If the checksum fails, the
                // code falls through to pulling the file.
                if (installedVersion == request.versionCode
                    && Regex.IsMatch(sourceApkPath, "\\A/(?:[A-Za-z0-9_~+=.@-]+/)*[A-Za-z0-9_~+=.@-]+\\.apk\\z")
                    && !sourceApkPath.Contains("/../")
                    && !sourceApkPath.Contains("/./")) {
                    try {
                        string remoteHash = await ComputeChecksumAsync(sourceApkPath);
                        hashMatches = string.Equals(remoteHash, request.Sha256, StringComparison.OrdinalIgnoreCase);
                    } catch (IOException) {
                    }
                }
                if (!hashMatches) {
                    string localApkPath = Path.Combine(stateDirectory, "verify", request.packageName + "-" + Guid.NewGuid().ToString("N") + ".apk");
                    Directory.CreateDirectory(Path.GetDirectoryName(localApkPath));
                    try {
                        // 600000 ms allows up to ten minutes for the pull. A signer mismatch
                        // throws rather than uninstalling, so the app data survives.
                        await adb.RunAsync(600000, new string[] { "pull", sourceApkPath, localApkPath });
                        if (ApkSignatureReader.ReadApkSignerSha256(localApkPath) != request.signerSha256) {
                            throw new IOException(Localizer.GetMessage("У ") + request.label + Localizer.GetMessage(" другая подпись. Автоматическое удаление запрещено: данные сохранены."));
                        }
                        hashMatches = PayloadInstaller.ComputeFileSha256(localApkPath) == request.Sha256;
                    } finally {
                        if (File.Exists(localApkPath)) {
                            File.Delete(localApkPath);
                        }
                    }
                }
            }
            // For example, installed 43 against requested 42 is skipped. Installed 42 with a
            // matching hash is skipped. Installed 42 with a different hash, or installed 41, goes
            // on to install with -r.
            if (installedVersion > request.versionCode || installedVersion == request.versionCode && hashMatches) {
                logger(request.label + Localizer.GetMessage(": уже установлена такая же или более новая версия."));
                return;
            }
            string installApkPath = kit.ResolvePayloadPath(request.file);
            // The local payload is verified before anything on the device changes.
            if (PayloadInstaller.ComputeFileSha256(installApkPath) != request.Sha256) {
                throw new IOException(Localizer.GetMessage("Контрольная сумма APK не совпала: ") + request.label);
            }
            // When the home package is already installed and its rollback state reports
            // replacementRecovery "1", the replacement must be prepared with the new versionCode
            // first. If it isn't confirmed as prepared, the install is aborted.
            if (isInstalled && request.packageName == "info.lanbera.home") {
                string rollbackOutput = await CallHandoverAsync("read-rollback", new string[0]);
                if (ExtractField(rollbackOutput, "replacementRecovery") == "1") {
                    string prepareOutput = await CallHandoverAsync("prepare-replacement", new string[] { "--arg", request.versionCode.ToString(CultureInfo.InvariantCulture) });
                    if (ExtractField(prepareOutput, "prepared") != "true") {
                        throw new IOException("Home replacement state was not saved");
                    }
                }
            }
            logger(Localizer.GetMessage("Устанавливаю ") + request.label + "…");
            // The install may run for up to 180000 ms (three minutes), and the focused window is
            // checked every 2500 ms.
            string installOutput = await WaitForResultAsync(
                adb.RunAsync(180000, new string[] { "install", "--user", "0", "-r", installApkPath }),
                GetFocusedWindowAsync,
                logger,
                request.label,
                2500);
            if (!installOutput.Contains("Success")) {
                throw new IOException(Localizer.GetMessage("Установка ") + request.label + ": " + installOutput);
            }
            // The versionCode is read again so success requires the device to report exactly the
            // requested version, not only an adb "Success".
            dumpsysOutput = await RunAdbAsync(new string[] { "dumpsys", "package", request.packageName });
            versionMatch = Regex.Match(dumpsysOutput, "versionCode=(\\d+)");
            if (!versionMatch.Success || long.Parse(versionMatch.Groups[1].Value) != request.versionCode) {
                throw new IOException(Localizer.GetMessage("Версия после установки не совпала: ") + request.label);
            }
        }
    }
}
