/*
 * Scans an Android device over ADB for indicators listed in a signed rule database and, when
 * allowed, uninstalls packages whose APK hashes match. RunAudit drives the run: it loads rules
 * (verified cache, else embedded TSV, optionally replaced by a newer verified download), pins the
 * device by serial, transport id and build fingerprint, then calls Scan. Scan streams a shell
 * script's tab-separated output through ParseScanOutput and also checks process names, logcat,
 * live connections and the hosts file. Every match goes through ReportIndicator, which fills the
 * static collections HandleMatches later reads to decide removals. All state is static and cleared
 * by Reset, so two audits must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceSetup {
    /// <summary>
    /// RunAudit must set the ADB path, device serial, cancellation token, progress callback and log
    /// writer before any other method here runs, since they all read these static fields.
    /// </summary>
    internal class IocScanner {
        private static readonly Assembly resourceAssembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Holds packages seen in PKG lines; a package is added to flaggedPackages only if it is in
        /// this set.
        /// </summary>
        private static readonly HashSet<string> scannedPackages = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<string> flaggedPackages = new List<string>();
        /// <summary>
        /// Holds formatted hit strings, so the same match found twice is logged and counted once.
        /// </summary>
        private static readonly HashSet<string> reportedHits = new HashSet<string>();
        /// <summary>
        /// Holds (category, package, APK path) triples from hash matches only; HandleMatches groups
        /// them by APK path.
        /// </summary>
        private static readonly List<Tuple<string, string, string>> removalCandidates = new List<Tuple<string, string, string>>();
        /// <summary>
        /// Maps "package|apkPath" to the sha256 seen during the scan, recorded only for sha256
        /// matches in the XCPE category; removal needs this entry.
        /// </summary>
        private static readonly Dictionary<string, string> apkHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a source string to its row of three variants: source text, English, Ukrainian.
        /// </summary>
        private static readonly Dictionary<string, string[]> uiStrings = new Dictionary<string, string[]>();
        private static readonly string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TvBoxGuard", "current.tzg");
        /// <summary>
        /// Starts at MinRevision and is replaced by ApplyDatabase, so it always names the revision
        /// of the rules in use.
        /// </summary>
        private static long revision = MinRevision;
        /// <summary>
        /// Lowest revision a signed database may carry; the embedded rules are given this revision,
        /// so the cache or a download must be at least this value to be used.
        /// </summary>
        private const long MinRevision = 2026110401L;
        /// <summary>
        /// 4 MiB (4 × 1024 × 1024) cap on a cached or downloaded database, enforced by ReadLimited.
        /// </summary>
        private const int MaxDatabaseBytes = 4194304;
        private const string RulesUrl = "https://rules.example/tv-box-guard/rules/current.tzg";
        /// <summary>
        /// Keys are "kind|value" compared case-insensitively; each list holds four-field rows:
        /// kind, value, category, description.
        /// </summary>
        private static Dictionary<string, List<string[]>> rules;
        private static Regex hostPattern;
        /// <summary>
        /// Set by ERR lines other than the "path not checked" one; a profile-bound audit fails when
        /// it is set.
        /// </summary>
        private static bool hadScanErrors;
        private static string adbPath, transportId, deviceSerial, buildFingerprint;
        private static StreamWriter logWriter;
        private static int packageCount, hashCount, skippedCount;
        /// <summary>
        /// scanFinished means the script's DONE line arrived; scanCompleted means Scan ran to its
        /// end and the device was rechecked.
        /// </summary>
        private static bool scanFinished, scanCompleted;
        private static Action<string> progress;
        private static CancellationToken cancellation;
        /// <summary>
        /// Reads an embedded resource as UTF-8; an unknown name yields a null stream, which makes
        /// the StreamReader constructor throw.
        /// </summary>
        private static string ReadResource(string name) {
        using (var reader = new StreamReader(resourceAssembly.GetManifestResourceStream(name), Encoding.UTF8)) {
            return reader.ReadToEnd();
        }
    }private static void Initialize() {
        // UI strings load first because later steps call Translate; a verified cache wins over the
        // embedded rules.tsv.
        LoadUiStrings();
        ApplyDatabase(LoadCachedDatabase() ?? ParseDatabase(MinRevision, ReadResource("rules.tsv")));
        hostPattern = new Regex(@"(?<![a-zA-Z0-9_-])(?:[A-Za-z0-9_-]+\.)+[a-zA-Z0-9_-]+(?![a-zA-Z0-9_-])", RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Replaces control characters other than tab and LF, DEL, C1 controls and bidirectional
    /// override or isolate marks with spaces, so device text cannot reorder or hide log output.
    /// </summary>
    private static string Sanitize(string text) => Regex.Replace(text ?? "", @"[\x00-\x08\x0b-\x1f\x7f-\x9f\u202a-\u202e\u2066-\u2069]", " ");
    /// <summary>
    /// The progress callback, the console and the log file all receive the sanitized text.
    /// </summary>
    private static void Log(string message) {
        if (progress != null) progress(Sanitize(message));
        message = Sanitize(message);
        Console.WriteLine(message);
        if (logWriter != null) logWriter.WriteLine(message);
    }
    /// <summary>
    /// Requires a leading letter, at least two dot-separated segments and at most 200 characters:
    /// "com.foo" passes, "foo" and "1a.b" fail.
    /// </summary>
    private static bool IsValidPackageName(string name) => Regex.IsMatch(name, @"\A[A-Za-z][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)+\z") && !(name.Length > 200);
    /// <summary>
    /// Runs adb with all three streams redirected; cancellation kills the process, and the Kill
    /// race with an already exited process is ignored.
    /// </summary>
    private class AdbResult{public int ExitCode;public string StandardOutput,StandardError;}private static AdbResult RunAdb(string arguments, string input=null,int timeoutMs=45000,bool streamOutput=false){var startInfo=new ProcessStartInfo(adbPath,"-P 15037 "+arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=Path.GetDirectoryName(adbPath)};using(var process=Process.Start(startInfo)){using(cancellation.Register(()=>{try{process.Kill();}catch(InvalidOperationException){}})){
// Both readers start before stdin is written, so adb cannot block on a full output pipe; with
// streamOutput, lines are parsed as they arrive and the task result is an empty string.
cancellation.ThrowIfCancellationRequested();var output=streamOutput?ReadScanOutputAsync(process.StandardOutput):process.StandardOutput.ReadToEndAsync();
var errors=process.StandardError.ReadToEndAsync();
// CRLF becomes LF so the remote sh sees Unix line endings; closing stdin ends the script input.
if(input!=null){var bytes=Encoding.UTF8.GetBytes(input.Replace("\r\n","\n")+"\n");process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);}process.StandardInput.Close();
var watch=Stopwatch.StartNew();
// The timeout is checked only every 15 s: with 45000 ms the process is killed at the third check,
// once 45 s have passed. Elapsed-time messages appear only for long, non-streamed runs.
while(!process.WaitForExit(15000)){if(watch.ElapsedMilliseconds>=timeoutMs){try{process.Kill();}catch{}throw new Exception(Translate("Время ожидания ADB истекло. Проверка или действие не подтверждены."));}if(timeoutMs>60000&&!streamOutput)Log(Translate("ADB проверяет файлы, прошло ")+watch.Elapsed.ToString(@"mm\:ss"));}
// The readers get 5 more seconds after exit; the cancellation check turns a cancel-triggered kill
// into an OperationCanceledException instead of a partial result.
if(!Task.WaitAll(new[]{output,errors},5000))throw new Exception(Translate("ADB не закрыл канал вывода."));cancellation.ThrowIfCancellationRequested();return new AdbResult{ExitCode=process.ExitCode,StandardOutput=output.Result,StandardError=errors.Result};}}}
/// <summary>
/// Sends the script through stdin to a shell without a pty on the pinned transport, so commands
/// cannot reach another device.
/// </summary>
private static AdbResult RunShell(string script,int timeoutMs=45000)=>RunAdb("-t "+transportId+" shell -T sh",script,timeoutMs);
/// <summary>
/// Turns a non-zero exit into an exception carrying sanitized stderr and stdout; otherwise returns
/// trimmed stdout.
/// </summary>
private static string RequireOutput(AdbResult result){if(result.ExitCode!=0)throw new Exception("ADB: "+Sanitize(result.StandardError+" "+result.StandardOutput).Trim());return result.StandardOutput.Trim();}
/// <summary>
/// Empty entries are dropped, so CRLF text yields no blank lines.
/// </summary>
private static IEnumerable<string> SplitLines(string text)=>text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
/// <summary>
/// Looks up one observed value in the rules and records every matching entry as a log hit and, for
/// hash matches, as a removal candidate.
/// </summary>
private static void ReportIndicator(string kind,string value,string label,string packageName,string apkPath=null) {
    List<string[]> entries;
    // The key lookup ignores case, so package entries are rechecked below for an exact match.
    if (!rules.TryGetValue($"{kind}|{value}", out entries)) return;
    foreach (var entry in entries) { if (kind == "package" && entry[1] != value) continue;
    // Only HASH lines pass apkPath, so only hash matches become removal candidates; categories
    // starting with "DEMO /" are logged but never become candidates.
    if (apkPath != null && !entry[2].StartsWith("DEMO /", StringComparison.OrdinalIgnoreCase)) { if (kind == "sha256" && IsValidPackageName(packageName) && (entry[2] == "XCPE" || entry[2].StartsWith("XCPE / ", StringComparison.Ordinal))) apkHashes[packageName + "|" + apkPath] = value;
    var candidate = Tuple.Create(entry[2], packageName, apkPath);
    if (!removalCandidates.Contains(candidate)) removalCandidates.Add(candidate); }
    var hit = $"[{entry[2]}] {kind} {label} | {entry[3]}";
    // Each distinct hit text is logged once; the demo category gets an extra explanatory line
    // first.
    if (reportedHits.Add(hit)) { if (entry[2] == "DEMO / XCPE") Log(Translate("Демонстрационный образец XCPE. Безопасный тестовый пакет без исполняемого кода."));
    Log(hit);
    // Only packages seen in a PKG line with a valid name are flagged, and each only once.
    if(packageName!=null&&scannedPackages.Contains(packageName)&&IsValidPackageName(packageName)&&!flaggedPackages.Contains(packageName))flaggedPackages.Add(packageName); } }
}
/// <summary>
/// Parses tagged lines: "PKG\tname\tx", "HASH\tpackage\thash\tpath", "FILE\tpath", "ERR\t..." and
/// "DONE"; other lines are ignored.
/// </summary>
private static void ParseScanOutput(string output) {
    foreach (var line in SplitLines(output)) {
        var parts = line.Split('\t');
        // Every well-formed PKG line counts toward packageCount, but only valid names are recorded
        // and matched.
        if (parts[0] == "PKG" && parts.Length == 3) { packageCount++;
        if (IsValidPackageName(parts[1])) { scannedPackages.Add(parts[1]);
        // A 64-hex hash is matched as sha256 and a 32-hex hash as md5; uppercase hashes fail the
        // pattern and are skipped. Every ERR counts as skipped, but only the first 12 are logged.
        ReportIndicator("package",parts[1],parts[1]+Translate(" (имя; требуется оценка)"),parts[1],null); } } else if (parts[0]=="HASH"&&parts.Length==4&&Regex.IsMatch(parts[2],@"\A(?:[0-9a-f]{32}|[0-9a-f]{64})\z")) { hashCount++; var kind=parts[2].Length==64?"sha256":"md5"; var hash=parts[2]; ReportIndicator(kind,hash,parts[2]+" "+parts[3]+" ["+parts[1]+"]",parts[1],parts[3]); } else if (parts[0]=="FILE"&&parts.Length==2)ReportIndicator("file_path",parts[1],parts[1],null,null); else if (parts[0]=="ERR") { if (parts.Length<2||parts[1]!="Путь не проверен")hadScanErrors=true; if (++skippedCount<=12)Log(Translate("Пропуск: ")+string.Join(" ",parts.Skip(1).Select(Translate))); } else if(line=="DONE")scanFinished=true; }
}
/// <summary>
/// Extracts distinct lowercased host tokens from command output and matches them as IPs or as
/// domains.
/// </summary>
private static void ScanTextForHosts(string text, string source) {
    foreach (var host in hostPattern.Matches(text).Cast<Match>().Select(match => match.Value.ToLowerInvariant()).Distinct()) {
    // For a name, each suffix with a dot is tried: "a.b.c.d" checks "a.b.c.d", "b.c.d" and "c.d",
    // never the bare last label.
    IPAddress address; if (IPAddress.TryParse(host, out address)) ReportIndicator("ip",host,host+" ("+source+Translate(", контекст)"),null,null);
    else for (var domain=host; domain.Contains("."); domain=domain.Substring(domain.IndexOf('.')+1))ReportIndicator("domain",domain,host+" ("+source+Translate(", контекст)"),null,null); }
}
    /// <summary>
    /// Clears every per-scan collection and counter; it runs at the start of Scan and in RunAudit's
    /// outer finally.
    /// </summary>
    private static void Reset() {
        apkHashes.Clear(); removalCandidates.Clear(); hadScanErrors = false;
        scannedPackages.Clear(); flaggedPackages.Clear(); reportedHits.Clear();
        skippedCount=hashCount=packageCount=0;
        scanFinished=scanCompleted=false;
    }
    private static string ListDevices() => RequireOutput(RunAdb("devices -l"));
    /// <summary>
    /// A line matches only if its first token is the serial, its state is "device" and its
    /// transport_id equals the pinned one, so a reconnect with a new transport id fails.
    /// </summary>
    private static bool IsDeviceListed(string devices) { return SplitLines(devices).Any(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() == deviceSerial && Regex.IsMatch(line, @"^\S+\s+device\s") && Regex.IsMatch(line, @"\btransport_id:" + transportId + @"(?:\s|$)")); }
/// <summary>
/// Fails when the device is gone, reconnected or reports a different build fingerprint than at the
/// start of the audit.
/// </summary>
private static void EnsureSameDevice() {
    if (!IsDeviceListed(ListDevices()) || buildFingerprint != RequireOutput(RunShell("getprop ro.build.fingerprint")))
        throw new Exception(Translate("Устройство переподключено или сборка изменилась. Повторите сканирование."));
}
    private static bool IsIpEndpoint(string endpoint) {
        var parts = endpoint.Split(':');
       return parts.Length == 2
            && Regex.IsMatch(parts[0], @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(parts[0], out _)
            && Regex.IsMatch(parts[1], @"^\d{1,5}$") && int.TryParse(parts[1], out var port) && port > 0 && port < 65536;
    }
/// <summary>
/// A failed command is logged and counted as skipped rather than thrown, which later marks the scan
/// incomplete; its output is matched only against IP and domain rules.
/// </summary>
private static void ScanCommandOutput(string command, string source) { Stage(source);
   var result = RunShell(command); if (result.ExitCode != 0) { Log(Translate("Пропуск: ")+source+" — "+Sanitize(result.StandardError).Trim()); skippedCount++; return; } ScanTextForHosts(result.StandardOutput,source); }
/// <summary>
/// Runs the package and file scan first; later checks run only if it finished, and the device is
/// verified unchanged before and after.
/// </summary>
private static void Scan() {
    Reset(); EnsureSameDevice(); Log($"{Translate("Устройство ")}{deviceSerial} | {buildFingerprint}{Translate("\nПроверяю APK пользователя 0 (включая системные и split APK), известные пути и доступные временные файлы. На медленных ТВ это занимает несколько минут.")}");
    // Takes the first row of each rule list and keeps file_path values made only of path-safe
    // characters, so single-quoting them for the shell is enough.
    var filePaths = rules.Values.Select(list => list[0])
        .Where(entry => entry[0] == "file_path" && Regex.IsMatch(entry[1], @"\A/[a-zA-Z0-9_./-]+\z"))
        .Select(entry => "'" + entry[1] + "'")
        .Distinct();
    var script = ReadResource("Scan.sh").Replace("__IOC_PATHS__", string.Join(" ", filePaths));
    // The scan may take up to 30 minutes (1800000 ms); output is streamed so progress shows while
    // it runs.
    var scan = RunAdb("-t "+transportId+" shell -T sh", script, 1800000, true);
    // The streamed call returns an empty StandardOutput, because ReadScanOutputAsync already
    // parsed each line; this call adds nothing.
    ParseScanOutput(scan.StandardOutput);
    // Without DONE, with a non-zero exit or with no packages, Scan stops early, leaves
    // scanCompleted false and clears flaggedPackages.
    if (!scanFinished || scan.ExitCode != 0 || packageCount == 0) { Log(Translate("Сканирование пакетов неполное. ") + scan.StandardError); flaggedPackages.Clear(); return; }
    Stage(Translate("Проверка процессов"));
    var processes=RunShell("ps -A -o NAME || ps");
    // Uses the last column of each ps line and strips any path, so "/system/bin/foo" is matched as
    // "foo".
    if(processes.ExitCode==0)foreach(var line in SplitLines(processes.StandardOutput)){var name=line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries).LastOrDefault()??"";name=name.Substring(name.LastIndexOf('/')+1);ReportIndicator("process",name,name+Translate(" (имя процесса)"),null,null);}else{skippedCount++;Log(Translate("Пропуск: список процессов недоступен."));}
    ScanCommandOutput("logcat -d -t 1500",Translate("последние записи logcat"));
    ScanCommandOutput("ss -ntu || netstat -ntu",Translate("текущие соединения"));
    ScanCommandOutput("cat /system/etc/hosts",Translate("файл hosts"));
    // The second device check ensures every result came from the same device and build.
    EnsureSameDevice(); scanCompleted=true;
    Log(Translate("Пакетов: ")+packageCount+Translate("; рассчитано хешей: ")+hashCount+Translate("; совпадений: ")+reportedHits.Count+Translate("; пропущенных проверок: ")+skippedCount+".");
    Log(Translate("Отсутствие совпадений не гарантирует чистоту. Закрытые каталоги, другие профили, скрытые модули и прошлый DNS-трафик могут быть недоступны."));
}
    /// <summary>
    /// Rows need exactly three tab-separated columns; a literal "\n" in the file becomes a newline.
    /// </summary>
    private static void LoadUiStrings() { foreach (var line in SplitLines(ReadResource("ui.tsv"))) { var parts = line.Replace("\\n", "\n").Split('\t'); if (parts.Length == 3) uiStrings[parts[0]] = parts; } }
    /// <summary>
    /// Picks column 1 for English and column 2 for Ukrainian, else column 0; text with no row is
    /// returned unchanged.
    /// </summary>
    private static string Translate(string text) => uiStrings.TryGetValue(text, out var variants) ? variants[ Localizer.CurrentLanguage == "uk" ? 2 : Localizer.CurrentLanguage == "en" ? 1 : 0] : text;
    private static void Stage(string text) => Log(text);
/// <summary>
/// True when a system-partition APK is listed for the package and dumpsys reports it as not
/// installed for user 0 and for the given user, meaning it is already removed for that user.
/// </summary>
internal static bool IsRemovableSystemApp(string packageName, string apkPath, string packageList, string packageDump, string userId) {
    if (!IsValidPackageName(packageName) || !Regex.IsMatch(userId, @"\A[0-9]+\z") || !Regex.IsMatch(apkPath, @"\A/(?:system|product|vendor|system_ext|odm|oem)/[A-Za-z0-9_./+-]+\.apk\z") || apkPath.Contains("/../") || apkPath.Contains("/./")) return false;
    var suffix = "=" + packageName;
    // "package:" is 8 characters, so "package:/system/app/Foo/Foo.apk=com.foo" yields
    // "/system/app/Foo/Foo.apk"; a split APK in the same directory also counts.
    if (!SplitLines(packageList).Where(line => line.StartsWith("package:/", StringComparison.Ordinal) && line.EndsWith(suffix, StringComparison.Ordinal)).Select(line => line.Substring(8, line.Length - 8 - suffix.Length)).Any(path => path == apkPath || Path.GetDirectoryName(apkPath) == Path.GetDirectoryName(path) && Path.GetFileName(apkPath).StartsWith("split", StringComparison.Ordinal))) return false;
    // Captures the block after the two-space-indented "Package [name]" header: lines indented by
    // at least four spaces or tabs, or blank lines.
    var section=Regex.Match(packageDump, @"(?m)^  Package \[" + Regex.Escape(packageName) + @"\][^\n]*\n(?<body>(?:[ \t]{4,}[^\n]*(?:\n|\z)|\r?\n)*)");
    if (!section.Success) return false;
    // Each user must have exactly one "installed=" line and it must be false; a missing or
    // duplicate line rejects the package.
    foreach (var user in new[]{"0",userId}.Distinct()) { var states=Regex.Matches(section.Groups["body"].Value, @"(?m)^    User " + user + @":[^\n]*\binstalled=(true|false)\b"); if (states.Count!=1||states[0].Groups[1].Value!="false") return false; }
    return true;
}
    /// <summary>
    /// Requires a package rule with category exactly "XCPE", a plain absolute .apk path without "."
    /// or ".." segments, and a sha256 recorded for that package and path during the scan.
    /// </summary>
    private static bool IsXcpeCandidate(string packageName,string apkPath)=>IsValidPackageName(packageName)&&rules.TryGetValue("package|"+packageName,out var entries)&&entries.Any(entry => entry[2] == "XCPE")&&Regex.IsMatch(apkPath,@"\A/[A-Za-z0-9_./+=~-]+\.apk\z")&&!apkPath.Contains("/../")&&!apkPath.Contains("/./")&&apkHashes.ContainsKey(packageName+"|"+apkPath);
    /// <summary>
    /// Confirms the APK still belongs to the package for user 0 and that its current sha256 equals
    /// the one recorded during the scan.
    /// </summary>
    private static bool VerifyApkHash(string packageName,string apkPath) {
        var paths = RunShell("pm path --user 0 " + packageName);
        if (paths.ExitCode != 0 || !SplitLines(paths.StandardOutput).Contains("package:" + apkPath)) return false;
    // The stored hash is hex from a validated HASH line, so it goes into the pattern unescaped;
    // the path is escaped, and sha256sum's optional '*' binary marker is allowed.
    var hash=RunShell("sha256sum '"+apkPath+"' || toybox sha256sum '"+apkPath+"'"); if(hash.ExitCode==0){var line=hash.StandardOutput.Trim();return Regex.IsMatch(line,@"\A"+apkHashes[packageName+"|"+apkPath]+@"[ \t]+\*?"+Regex.Escape(apkPath)+@"\z");}return false;
    }
    /// <summary>
    /// Groups candidates by APK path, reports already-removed system apps, schedules verified XCPE
    /// removals, and throws if any other match remains.
    /// </summary>
    private static string HandleMatches(bool allowRemoval) {
        if(removalCandidates.Count==0)return""; var currentUser=RunShell("am get-current-user");var systemPackages=RunShell("pm list packages -f -s -u --user 0"); var blocked=new SortedSet<string>(StringComparer.Ordinal);var results=new List<string>();var removals=new Dictionary<string,List<string>>(StringComparer.Ordinal);
        foreach (var group in removalCandidates.GroupBy(candidate => candidate.Item3)) {
        // Only a path tied to one valid package is checked with dumpsys for the already-removed
        // case.
        var packages = group.Select(candidate => candidate.Item2).Distinct().Where(IsValidPackageName).ToArray(); bool alreadyRemoved=false; if(packages.Length==1&&currentUser.ExitCode==0&&systemPackages.ExitCode==0){var dump=RunShell("dumpsys package "+packages[0]);alreadyRemoved=dump.ExitCode==0&&IsRemovableSystemApp(packages[0],group.Key,systemPackages.StandardOutput,dump.StandardOutput,currentUser.StandardOutput.Trim());}
        if(alreadyRemoved){var line=Localizer.GetMessage("Guard.RemovedSystem")+" "+packages[0]+" · "+group.Key;results.Add(line);}
        else {
        // Removal needs permission, current user 0, one package, only XCPE categories in the group
        // and a fresh hash match; a package may collect several paths.
        if(allowRemoval&&currentUser.ExitCode==0&&currentUser.StandardOutput.Trim()=="0"&&packages.Length==1&&group.All(candidate => candidate.Item1 == "XCPE" || candidate.Item1.StartsWith("XCPE / ", StringComparison.Ordinal))&&IsXcpeCandidate(packages[0],group.Key)&&VerifyApkHash(packages[0],group.Key)){if(!removals.ContainsKey(packages[0]))removals[packages[0]]=new List<string>();removals[packages[0]].Add(group.Key);continue;}
        // Any group that cannot be removed adds all its categories to the blocked set.
        foreach (var candidate in group) blocked.Add(candidate.Item1);}
    }
        // The blocked check comes before every uninstall, so nothing is removed when any match
        // cannot be handled.
        if(blocked.Count>0){var error=new BlockedAccessException(string.Join(", ",blocked));Log(error.Message);throw error;}
        foreach(var removal in removals){
            // Канал мог прерваться между проверкой и удалением. Снимок не переносится с другого ТВ.
            EnsureSameDevice();
            var packageName = removal.Key;
            // The user and every recorded path hash are checked again just before uninstalling,
            // since the APK may have changed since the first check.
            if(RequireOutput(RunShell("am get-current-user"))!="0"||!removal.Value.All(path => VerifyApkHash(packageName, path)))throw new IOException(Localizer.GetMessage("Guard.Incomplete")+" "+packageName);
            Log(Localizer.GetMessage("Guard.Removing")+" "+packageName);
            var uninstall=RunShell("pm uninstall --user 0 "+packageName);
            var remaining=RunShell("pm list packages --user 0");
            // After uninstalling, the package list must succeed, contain "package:android", have
            // only "package:" lines and no longer contain the target; otherwise removal is
            // reported as failed.
            if(remaining.ExitCode!=0||!new List<string>(SplitLines(remaining.StandardOutput)).Contains("package:android")||new List<string>(SplitLines(remaining.StandardOutput)).Any(line => !line.StartsWith("package:", StringComparison.Ordinal))||new List<string>(SplitLines(remaining.StandardOutput)).Contains("package:"+packageName))throw new BlockedAccessException(packageName+" · "+Localizer.GetMessage("Guard.RemoveFailed")+" "+Sanitize(uninstall.StandardOutput+" "+uninstall.StandardError).Trim());
            EnsureSameDevice();var removed=Localizer.GetMessage("Guard.RemovedXcpe")+" "+packageName;Log(removed);results.Add(removed);}
        return string.Join(Environment.NewLine,results);
    }
    /// <summary>
    /// Parses streamed scan lines one by one, logs progress every 20 packages against the TOTAL
    /// line, and returns an empty string.
    /// </summary>
    private static async Task<string> ReadScanOutputAsync(StreamReader reader) {
        int packages=0,total=0;string line;
        // Progress shows "Package 40 / 812" once 40 PKG lines have arrived after "TOTAL\t812";
        // each line is still passed to ParseScanOutput.
        while((line=await reader.ReadLineAsync().ConfigureAwait(false))!=null){var parts=line.Split('\t');if(parts.Length==2&&parts[0]=="TOTAL")int.TryParse(parts[1],out total);if(parts.Length==3&&parts[0]=="PKG"&&++packages%20==0)Log(Translate("Пакет")+" "+packages+" / "+total);if(line=="STAGE\tFILES")Stage(Translate("Проверка файлов"));ParseScanOutput(line);}
        return "";
    }
/// <summary>
/// Runs one full audit and returns the text summary, preceded by a removal report when there is
/// one. BlockedAccessException passes through unchanged; other failures are logged as cancelled or
/// incomplete and rethrown.
/// </summary>
internal static string RunAudit(string adb,string endpoint,string logDirectory,Action<string> onProgress,CancellationToken cancellationToken,bool updateRules,DeviceProfile profile=null,Action<string> onRemoved=null,Action<string> onStage=null,bool allowRemoval=false,string expectedSerial=null) {
    // An expected serial must be a plain alphanumeric token of up to 128 characters and overrides
    // the serial parsed from the endpoint.
    cancellation=cancellationToken; adbPath=adb; deviceSerial=DeviceRules.ParseAdbEndpoint(endpoint); progress=onProgress; if(expectedSerial!=null){if(!Regex.IsMatch(expectedSerial,@"\A[A-Za-z0-9][A-Za-z0-9_-]{0,127}\z"))throw new IOException(Localizer.GetMessage("Guard.Incomplete"));deviceSerial=expectedSerial;}
    // Each run writes a new UTF-8 log named by UTC time plus six random hex characters; AutoFlush
    // keeps it current if the run throws.
    try{using(var writer=new StreamWriter(Path.Combine(logDirectory,"Guard-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".txt"),false,Encoding.UTF8)){logWriter=writer;writer.AutoFlush=true;
        try { Initialize();
        cancellation.ThrowIfCancellationRequested();
        // Failure to download or verify the rules is logged and the audit continues with the rules
        // already loaded.
        if (updateRules) { try{var downloaded=DownloadDatabase();if(downloaded!=null)ApplyDatabase(downloaded);}catch(Exception error) when (error is WebException||error is IOException||error is UnauthorizedAccessException||error is FormatException||error is CryptographicException||error is InvalidDataException||error is DecoderFallbackException){Log(Localizer.GetMessage("Guard.Offline"));} }
        cancellation.ThrowIfCancellationRequested();
        Log($"TV Box Guard 1.0.4 · {revision} · {deviceSerial}");
        // The transport id is read from the "device" line for the serial and pins every later
        // shell call to that connection.
        var deviceLine=SplitLines(ListDevices()).FirstOrDefault(line => Regex.IsMatch(line, "^" + Regex.Escape(deviceSerial) + @"\s+device\s")); var transport=Regex.Match(deviceLine??"","\\btransport_id:([0-9]+)\\b");
        if(!transport.Success)throw new IOException(Localizer.GetMessage("Guard.Incomplete")); transportId=transport.Groups[1].Value; buildFingerprint=RequireOutput(RunShell("getprop ro.build.fingerprint")); if(buildFingerprint.Length==0)throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
        // When a serial is expected, both the fingerprint and ro.serialno must match the known
        // device.
        if(expectedSerial!=null&&(buildFingerprint!=DeviceRules.BuildFingerprint||RequireOutput(RunShell("getprop ro.serialno"))!=expectedSerial))throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
if(profile!=null&&(buildFingerprint!=profile.Fingerprint||RequireOutput(RunShell("getprop ro.serialno"))!=profile.Serial))throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
if(onStage!=null)onStage("guard_scan");
Scan(); cancellation.ThrowIfCancellationRequested();
        // With 2 hits, a completed scan, no skips and 500 hashes, the summary is the hits message
        // plus "2. "; "none" needs zero hits, and anything short of complete adds the incomplete
        // message.
        var summary=(reportedHits.Count>0?Localizer.GetMessage("Guard.Hits")+" "+reportedHits.Count+". ":"")+(scanCompleted&&skippedCount==0&&hashCount>0?(reportedHits.Count==0?Localizer.GetMessage("Guard.None"):""):Localizer.GetMessage("Guard.Incomplete"));
        Log(summary.Trim());
        // A profile-bound audit fails unless the scan completed, hashed at least one APK and saw
        // no scan errors.
        if(profile!=null&&(!scanCompleted||hashCount==0||hadScanErrors))throw new IOException(Localizer.GetMessage("Guard.Incomplete"));
        // Removal needs the caller's permission and a profile for user 0.
        var removalReport=HandleMatches(allowRemoval&&profile!=null&&profile.User==0);
        if(removalReport.Length>0){EnsureSameDevice();Log(removalReport);if(onRemoved!=null)onRemoved(removalReport);}
        var result=removalReport.Length==0?summary.Trim():removalReport+Environment.NewLine+summary.Trim(); return result; }
        catch(BlockedAccessException){throw;}
        catch(Exception){Log(cancellationToken.IsCancellationRequested?Localizer.GetMessage("Guard.Cancelled"):Localizer.GetMessage("Guard.Incomplete"));throw;}
        finally{logWriter=null;}
    }}finally{progress=null;Reset();}
}
    /// <summary>
    /// Each non-empty line needs four non-blank tab fields, a known kind and at most 8192
    /// characters; one bad line rejects the whole database, as does an empty one.
    /// </summary>
    private static RuleDatabase ParseDatabase(long databaseRevision,string text) {var database=new RuleDatabase{Revision=databaseRevision};foreach(var rawLine in text.Split('\n')){var line=rawLine.TrimEnd('\r');if(line.Length==0)continue;var parts=line.Split('\t');if(parts.Length!=4||line.Length>8192||Array.IndexOf<string>(new[]{"domain","ip","file_path","package","process","md5","sha256"},parts[0])<0||Array.Exists(parts,string.IsNullOrWhiteSpace))throw new InvalidDataException("Invalid TSV");var key=parts[0]+"|"+parts[1];List<string[]> entries;if(!database.Entries.TryGetValue(key,out entries))database.Entries[key]=entries=new List<string[]>();entries.Add(parts);}if(database.Entries.Count==0)throw new InvalidDataException("Empty database");return database;}
    /// <summary>
    /// Reads in 16 KiB chunks and throws once the total would pass MaxDatabaseBytes.
    /// </summary>
    private static byte[] ReadLimited(System.IO.Stream stream) { using (var buffer = new MemoryStream()) { var chunk = new byte[16384]; int read; while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) { if (buffer.Length + read > MaxDatabaseBytes) throw new InvalidDataException("Database too large"); buffer.Write(chunk, 0, read); } return buffer.ToArray(); } }
    /// <summary>
    /// Expects a Base64 signature line, then a signed payload whose first line is a 10-digit
    /// revision followed by TSV rules.
    /// </summary>
    private static RuleDatabase VerifyDatabase(byte[] data) {
        var headerEnd=Array.IndexOf(data,(byte)10); if(headerEnd<1||headerEnd>1024) throw new InvalidDataException("Invalid signature header");
        var signature=Convert.FromBase64String(Encoding.ASCII.GetString(data,0,headerEnd)); var payload=new byte[data.Length-headerEnd-1];Buffer.BlockCopy(data,headerEnd+1,payload,0,payload.Length);
        // The payload is checked with RSA PKCS#1 v1.5 over SHA-256 against the embedded public key
        // before it is decoded.
        using(var rsa=RSA.Create()){rsa.FromXmlString(ReadResource("rules-public.xml"));if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("Invalid database signature");}
        // Strict UTF-8 decoding throws on invalid bytes instead of replacing them.
        var text=new UTF8Encoding(false,true).GetString(payload);var lineEnd=text.IndexOf('\n');long databaseRevision;
        // NumberStyles.None rejects signs and spaces; the revision must have exactly 10 digits and
        // be at least MinRevision.
        if(lineEnd!=10||!long.TryParse(text.Substring(0,lineEnd),NumberStyles.None,CultureInfo.InvariantCulture,out databaseRevision)||databaseRevision<MinRevision)throw new InvalidDataException("Invalid database revision");
        return ParseDatabase(databaseRevision,text.Substring(lineEnd+1));
    }
    /// <summary>
    /// Returns null on a missing, unreadable or invalid cache, so Initialize falls back to the
    /// embedded rules.
    /// </summary>
    private static RuleDatabase LoadCachedDatabase() {
    try{using(var stream=File.OpenRead(cachePath))return VerifyDatabase(ReadLimited(stream));}
    catch(Exception error) when (error is IOException||error is UnauthorizedAccessException||error is InvalidDataException||error is FormatException||error is CryptographicException||error is DecoderFallbackException){return null;}
}
    private static void ApplyDatabase(RuleDatabase database) { rules = database.Entries; revision = database.Revision; }
    /// <summary>
    /// Downloads, verifies and caches a newer database; it returns null when the download is not
    /// newer than the rules in use.
    /// </summary>
    private static RuleDatabase DownloadDatabase() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Redirects are off and any status other than 200 throws, so only the configured URL is
        // accepted.
        byte[] data;var request=(HttpWebRequest)WebRequest.Create(RulesUrl);request.AllowAutoRedirect=false;request.Timeout=request.ReadWriteTimeout=15000;using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK)throw new IOException(response.StatusCode.ToString());using(var stream=response.GetResponseStream())data=ReadLimited(stream);}
        // Data is verified before anything is written to the cache.
        var downloaded=VerifyDatabase(data);Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
        // The exclusive lock file serializes cache writers; under it, an equal or newer cache
        // wins, and the new file is written to a temporary path, then swapped in and the temporary
        // file removed.
        using(var fileLock=File.Open(cachePath+".lock",FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){var cached=LoadCachedDatabase();if(cached!=null&&cached.Revision>=downloaded.Revision)return cached;if(downloaded.Revision<=revision)return null;var tempPath=cachePath+"."+Guid.NewGuid().ToString("N");try{File.WriteAllBytes(tempPath,data);if(File.Exists(cachePath))File.Replace(tempPath,cachePath,null);else File.Move(tempPath,cachePath);}finally{if(File.Exists(tempPath))File.Delete(tempPath);}}
        return downloaded;
    }private sealed class RuleDatabase{internal long Revision;internal Dictionary<string,List<string[]>>Entries=new Dictionary<string,List<string[]>>(StringComparer.OrdinalIgnoreCase);}
}
}
