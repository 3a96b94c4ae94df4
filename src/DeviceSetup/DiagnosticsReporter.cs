/*
 * Records adb commands, stage markers and failures as redacted JSON events, keeps the newest 250
 * in memory and rewrites a log file on every record; the log can then be uploaded by HTTPS POST,
 * which returns a checked receipt id. LogCommand decides per command shape how much output
 * survives: whitelisted commands keep their output, network-identity reads keep a placeholder or a
 * sanitized path, handover provider calls keep only recognized bundle fields, and anything else
 * keeps only error markers. Every path ends in Record, which redacts all strings under a lock it
 * shares with SerializeLog. The file also holds a base-system probe script with its output check,
 * a not-ready exception, and a routine that pushes an embedded network script to the device, runs
 * it and deletes it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;
namespace DeviceSetup {
public sealed class DiagnosticsReporter {
    /// <summary>
    /// Only these handover methods are logged by name; matching is ordinal and case-sensitive.
    /// </summary>
    static readonly HashSet<string> HandoverMethods = new HashSet<string>(new[] { "runtime-status", "runtime-activate", "prepare-replacement", "desktop-setup", "desktop-status", "restore-remotes", "read-rollback", "prepare-rollback", "begin", "status" }, StringComparer.Ordinal);
    /// <summary>
    /// Pulls known key=value pairs out of a bundle string; each must follow "{" or a comma and
    /// precede "," or "}". For example "Bundle[{state=ready, service=true, foo=x}]" yields only
    /// "state=ready" and "service=true", so unknown values are never copied.
    /// </summary>
    static readonly Regex BundleFieldPattern = new Regex(@"(?:\{|,\s*)(?<field>(?:state|entitlement)=(?:idle|running|starting|ready|error|initializing|checking|allowed|confirmed|temporary|revoked|expired|activation_required|recovery_required|identity_unavailable|network_error|clock_error)|(?:service|remoteBound|watcher|nativeBlue|activated|overlay|prepared|confirmed)=(?:true|false)|replacementRecovery=1)(?=[,}])");
    /// <summary>
    /// Accepts a relative or /sys path of 1 to 24 segments, each 1 to 80 characters from a limited
    /// set, ending exactly in net/wlan0.
    /// </summary>
    static readonly Regex WlanPathPattern = new Regex(@"\A(?<prefix>\.\./\.\./devices/|/sys/devices/)(?<parts>(?:[A-Za-z0-9_.+:,@-]{1,80}/){1,24})net/wlan0\z");
    /// <summary>
    /// Flags segments that look like identifiers: sensitive keywords, six-octet address groups, hex
    /// runs of 12 or more, or tokens of 32 or more characters.
    /// </summary>
    static readonly Regex SensitivePartPattern = new Regex(@"secret|serial|passw|token|ssid|(?:[0-9a-f]{2}[:-]){5}[0-9a-f]{2}|[0-9a-f]{12,}|[a-z0-9_+-]{32,}", RegexOptions.IgnoreCase);
    readonly string logPath, version;
    readonly object sync = new object();
    readonly List<object> events = new List<object>();
    /// <summary>
    /// Case-insensitive substring test used as a Where predicate; null text is treated as empty.
    /// </summary>
    sealed class MarkerFilter {
        public string text;
        public bool ContainsMarker(string s) { return (text ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0; }
    }
    /// <summary>
    /// Holds the payload and the prepared request so SendReport can run on a thread-pool thread.
    /// </summary>
    sealed class ReportUploader {
        public byte[] payload;
        public HttpWebRequest request;
        /// <summary>
        /// Reads at most 2048 characters of the response before parsing it as JSON, so a longer
        /// body is cut. The receipt counts only with status 201 Created and a reportId of "TZH-"
        /// plus 16 uppercase hex digits; anything else raises IOException.
        /// </summary>
        public string SendReport() {
            using (var b = request.GetRequestStream()) b.Write(payload, 0, payload.Length);
            using (var r = (HttpWebResponse)request.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream())) {
                var buffer = new char[2048];
                int length = sr.ReadBlock(buffer, 0, buffer.Length);
                var ack = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new string(buffer, 0, length));
                object id;
                if (r.StatusCode != HttpStatusCode.Created || !ack.TryGetValue("reportId", out id) || !Regex.IsMatch(id as string ?? "", @"^TZH-[A-F0-9]{16}$")) throw new IOException("Invalid report receipt");
                return (string)id;
            }
        }
    }
    public DiagnosticsReporter(string path) { logPath = path; version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "0.0.0.0"; }
    public static string RedactSensitive(string s) {
        s = s ?? "";
        s = Regex.Replace(s, @"https?://\S+", "[url]", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bTZH-[A-Z0-9-]+", "[code]", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[ip]");
        s = Regex.Replace(s, @"\b[0-9a-f]{2}(?:[:-][0-9a-f]{2}){5}\b", "[mac]", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}", "[email]", RegexOptions.IgnoreCase);
        // Needs ten or more digits, with spaces, parentheses or dashes allowed between them; "+1
        // (555) 123-4567" has 11 digits and becomes [number].
        s = Regex.Replace(s, @"(?<!\d)\+?\d(?:[ ()-]*\d){9,}(?!\d)", "[number]");
        s = Regex.Replace(s, @"[A-Z]:\\Users\\[^\\\s]+", "[user]", RegexOptions.IgnoreCase);
        return s.Length <= 1600 ? s : s.Substring(0, 1600);
    }
    /// <summary>
    /// Whitelist whose output LogCommand keeps (still redacted). Arguments must match exactly:
    /// get-state alone, getprop of one listed property, cmd package resolve-activity with any tail,
    /// am get-current-user, or one of two exact root-check strings.
    /// </summary>
    public static bool IsAllowedCommand(string[] s) {
        if (s.Length == 1 && s[0] == "get-state") return true;
        if (s.Length < 2 || s[0] != "shell") return false;
        if (s[1] == "getprop") return s.Length == 3 && new[] { "ro.product.brand", "ro.product.model", "ro.product.name", "ro.product.device", "ro.build.fingerprint", "ro.build.version.sdk", "ro.build.version.release", "ro.board.platform", "ro.build.version.incremental", "sys.boot_completed" }.Contains(s[2]);
        if (s[1] == "cmd") return s.Length >= 4 && s[2] == "package" && s[3] == "resolve-activity";
        // && binds tighter than ||, so "pm path" passes with any arguments, while "pm list" needs
        // a "packages" element somewhere in the array.
        if (s[1] == "pm") return s.Length >= 3 && (s[2] == "path" || s[2] == "list" && s.Contains("packages"));
        if (s[1] == "am") return s.Length == 3 && s[2] == "get-current-user";
        return s.Length == 2 && (s[1] == @"timeout 20 su -c id </dev/null || echo TZ_NO_ROOT" || s[1] == @"timeout 10 su -c 'magisk -V' </dev/null || echo TZ_NO_MAGISK");
    }
    /// <summary>
    /// Reduces text to the known markers it contains, in list order joined by "; ". For example
    /// text holding "Failure" and "Timeout" gives "Failure; timeout", and text with no marker gives
    /// "[response omitted]".
    /// </summary>
    static string SummarizeErrors(string s) {
        var filter = new MarkerFilter { text = s };
        var errors = new[] { "Permission denied", "No such file or directory", "device offline", "unauthorized", "not found", "Success", "Failure", "SecurityException", "IllegalArgumentException", "IllegalStateException", "Unsupported device", "Error while accessing provider", "timeout" }.Where(filter.ContainsMarker).ToArray();
        return errors.Length == 0 ? "[response omitted]" : string.Join("; ", errors);
    }
    /// <summary>
    /// Only a complete "Bundle[{...}]", optionally prefixed "Result: ", gets field extraction;
    /// anything else falls back to error markers. Duplicate fields are dropped, and a bundle with
    /// no recognized field logs as "Bundle".
    /// </summary>
    static string SummarizeBundle(string s) {
        var value = (s ?? "").Trim();
        if (!(value.StartsWith("Bundle[{", StringComparison.Ordinal) || value.StartsWith("Result: Bundle[{", StringComparison.Ordinal)) || !value.EndsWith("}]", StringComparison.Ordinal)) return SummarizeErrors(value);
        var fields = BundleFieldPattern.Matches(value).Cast<Match>().Select(delegate(Match m) { return m.Groups["field"].Value; }).Distinct().ToArray();
        return fields.Length == 0 ? "Bundle" : string.Join(", ", fields);
    }
    /// <summary>
    /// Keeps the layout of the wlan0 link target but hides identifier-like segments. Empty,
    /// longer-than-768, non-matching or "."/".." paths give "wlan0 path omitted". Example:
    /// "/sys/devices/p/serialno/ABC/net/wlan0" redacts "serialno" by pattern and "ABC" because it
    /// follows it.
    /// </summary>
    static string SanitizeWlanPath(string s) {
        var value = (s ?? "").TrimEnd('\r', '\n');
        if (value.Length > 768) return "wlan0 path omitted";
        var match = WlanPathPattern.Match(value);
        if (!match.Success) return "wlan0 path omitted";
        var parts = match.Groups["parts"].Value.TrimEnd('/').Split('/');
        var valueField = false;
        for (int i = 0; i < parts.Length; ++i) {
            var part = parts[i];
            if (part == "." || part == "..") return "wlan0 path omitted";
            if (valueField || SensitivePartPattern.IsMatch(part)) parts[i] = "[redacted]";
            // Set from the original segment after the current slot is handled, so a field name
            // redacts only the segment right after it.
            valueField = Regex.IsMatch(part, @"\A(?:serial(?:no)?|ssid|token|password|secret)\z", RegexOptions.IgnoreCase);
        }
        return match.Groups["prefix"].Value + string.Join("/", parts) + "/net/wlan0";
    }
    /// <summary>
    /// Tokens other than lowercase letters and dashes become "[script]", so an unlisted command
    /// logs as, say, "shell [script]".
    /// </summary>
    static string SanitizeScriptToken(string s) { return Regex.IsMatch(s, "^[a-z-]+$") ? s : "[script]"; }
    /// <summary>
    /// Specific shapes are checked first and each returns after recording. Otherwise address reads
    /// and the incremental property would reach the generic path, which keeps raw output for
    /// whitelisted commands.
    /// </summary>
    public void LogCommand(string[] args, int exitCode, long elapsedMs, string stdout, string stderr) {
        // readlink of wlan0, with or without -f, keeps only the sanitized path on success.
        if ((args.Length == 3 || args.Length == 4 && args[2] == "-f") && args[0] == "shell" && args[1] == "readlink" && args[args.Length - 1] == "/sys/class/net/wlan0") { Record("adb", string.Join(" ", args), exitCode, elapsedMs, exitCode == 0 ? SanitizeWlanPath(stdout) : SummarizeErrors(stdout), SummarizeErrors(stderr)); return; }
        // On success, reads of the hardware address, its assign type, the boot wifi property or
        // the wifi dump never keep stdout.
        if (args.Length == 3 && args[0] == "shell" && ((args[1] == "cat" && (args[2] == "/sys/class/net/wlan0/address" || args[2] == "/sys/class/net/wlan0/addr_assign_type")) || (args[1] == "getprop" && args[2] == "ro.boot.wifimac") || (args[1] == "dumpsys" && args[2] == "wifi"))) { Record("adb", string.Join(" ", args), exitCode, elapsedMs, exitCode == 0 ? "[response omitted]" : SummarizeErrors(stdout), SummarizeErrors(stderr)); return; }
        // Stricter than the whitelist: the value is kept only if it is 0 to 12 digits.
        if (args.Length == 3 && args[0] == "shell" && args[1] == "getprop" && args[2] == "ro.build.version.incremental") { var value = (stdout ?? "").Trim(); Record("adb", string.Join(" ", args), exitCode, elapsedMs, Regex.IsMatch(value, "\\A[0-9]{0,12}\\z") ? value : SummarizeErrors(value), SummarizeErrors(stderr)); return; }
        // A handover call run through "su 2000" is rewritten without those two tokens, so 9+
        // arguments become 7+ and the next check treats it as a plain content call.
        if (args.Length >= 9 && args[0] == "shell" && args[1] == "su" && args[2] == "2000" && args[3] == "content" && args[4] == "call" && args[5] == "--uri" && args[6] == "content://info.lanbera.home.handover") args = new[] { "shell" }.Concat(args.Skip(3)).ToArray();
        // Only the method name is logged; the URI and any extra arguments are dropped.
        if (args.Length >= 7 && args[0] == "shell" && args[1] == "content" && args[2] == "call" && args[3] == "--uri" && args[4] == "content://info.lanbera.home.handover" && args[5] == "--method" && HandoverMethods.Contains(args[6])) { Record("adb", "shell content call " + args[6], exitCode, elapsedMs, SummarizeBundle(stdout), SummarizeErrors(stderr)); return; }
        var safe = IsAllowedCommand(args);
        // Unlisted commands keep at most two sanitized tokens for shell commands and one
        // otherwise, and their stdout becomes error markers only.
        var cmd = safe ? string.Join(" ", args) : string.Join(" ", args.Take(args.Length > 1 && args[0] == "shell" ? 2 : 1).Select(delegate(string value) { return SanitizeScriptToken(value); }));
        Record("adb", cmd, exitCode, elapsedMs, safe ? stdout : SummarizeErrors(stdout), SummarizeErrors(stderr));
    }
    /// <summary>
    /// Keeps only the exception type name and one recognized bracketed marker; the rest of the
    /// message is dropped. The firmware-unverified marker must carry a date-time of exactly the
    /// shape shown. A detailed "[unexpected_default_home: ...]" is reduced to the bare marker.
    /// </summary>
    public void LogFailure(Exception error) {
        var m = Regex.Match(error.Message ?? "", @"\[(?:mibox9_(?:profile|topology|firmware|boot|wifi|permanent|address)|w2_stock_home|stock_not_system|stock_setup_incomplete|stock_home_not_resolved|unexpected_default_home|x11_firmware_missing|x11_firmware_unreadable|x11_firmware_unverified 20[0-9]{2}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2})\]");
        var marker = m.Value;
        if (marker.Length == 0 && (error.Message ?? "").Contains("[unexpected_default_home: ")) marker = "[unexpected_default_home]";
        Record("failure", error.GetType().Name, 0, 0, marker, "");
    }
    /// <summary>
    /// The stage status code is stored in the exit field.
    /// </summary>
    public void LogStageResult(string stage, int statusCode, long elapsedMs) { Record("stage", stage, statusCode, elapsedMs, "", ""); }
    public void LogStage(string stage) { Record("stage", stage, 0, 0, "", ""); }
    /// <summary>
    /// Every event passes through here, so redaction covers all strings. Under the lock the list is
    /// capped at 250 by dropping the oldest, and the whole log is rewritten as UTF-8 without a BOM.
    /// IO and access errors are ignored so logging cannot stop setup.
    /// </summary>
    void Record(string kind, string command, int exitCode, long elapsedMs, string stdout, string stderr) {
        lock (sync) {
            var e = new Dictionary<string, object> { { "time", DateTime.UtcNow.ToString("o") }, { "kind", kind }, { "command", RedactSensitive(command) }, { "exit", exitCode }, { "ms", elapsedMs }, { "stdout", RedactSensitive(stdout) }, { "stderr", RedactSensitive(stderr) } };
            events.Add(e); if (events.Count > 250) events.RemoveAt(0);
            try { File.WriteAllText(logPath, SerializeLog(), new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Takes the same lock as Record, so the snapshot never sees a half-added event, and copies the
    /// list into the schema-1 wrapper.
    /// </summary>
    public string SerializeLog() {
        lock (sync) {
            var serializer = new JavaScriptSerializer();
            var r = new Dictionary<string, object> { { "schema", 1 }, { "version", version }, { "events", events.ToArray() } };
            return serializer.Serialize(r);
        }
    }
    /// <summary>
    /// Payloads over 1 MiB are rejected before any network work. TLS 1.2 is added to the
    /// process-wide protocol set, redirects are refused, and both timeouts are 20 s. The blocking
    /// request runs through Task.Run.
    /// </summary>
    public async Task<string> SendReportAsync() {
        var uploader = new ReportUploader { payload = Encoding.UTF8.GetBytes(SerializeLog()) };
        if (uploader.payload.Length > 1048576) throw new IOException("Report exceeds size limit");
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        uploader.request = (HttpWebRequest)WebRequest.Create("https://reports.example/home/installer-diagnostics.php");
        uploader.request.Method = "POST";
        uploader.request.ContentType = "application/json";
        uploader.request.ContentLength = uploader.payload.Length;
        uploader.request.Timeout = 20000;
        uploader.request.ReadWriteTimeout = 20000;
        uploader.request.AllowAutoRedirect = false;
        return await Task.Run(new Func<string>(uploader.SendReport));
    }
}
/// <summary>
/// The probe prints a start marker and "conflict:" lines for other staged modules and for installed
/// modules that are not disabled. It then prints either "atv29" and one SHA-256 hash or "missing"
/// per file for four files, or "native", and ends with an end marker.
/// </summary>
static class ProbeValidator {
    internal const string ProbeScript = "echo TZ_BASE_V1;\r\n" +
        "for d in /data/adb/modules_update/*; do\r\n [ -d \"$d\" ] || continue;\r\n [ \"${d##*/}\" = lanbera_ugoos14_home ] || echo conflict:${d##*/};\r\ndone;\r\n" +
        "for d in /data/adb/modules/*; do\r\n [ -d \"$d\" ] || continue;\r\n case \"${d##*/}\" in\r\n lanbera_ugoos14_home) continue;;\r\n ugoos-atv) for flag in disable remove skip_mount update; do [ ! -e \"$d/$flag\" ] || echo conflict:ugoos-atv; done;;\r\n *) [ -f \"$d/disable\" ] || echo conflict:${d##*/};;\r\n esac;\r\ndone;\r\n" +
        "if [ -d /data/adb/modules/ugoos-atv ]; then\r\n echo atv29;\r\n for f in /data/adb/modules/ugoos-atv/module.prop /data/adb/modules/ugoos-atv/service.sh /data/adb/modules/ugoos-atv/system.prop /data/adb/service.d/ugoos-aosp-reset.sh; do\r\n  if [ -f \"$f\" ] && [ ! -L \"$f\" ]; then set -- $(sha256sum \"$f\"); echo \"$1\"; else echo missing; fi;\r\n done;\r\nelse\r\n [ ! -e /data/adb/service.d/ugoos-aosp-reset.sh ] || echo orphan-reset;\r\n echo native;\r\nfi;\r\necho TZ_BASE_END";
    internal static readonly string[] KnownHashes = { "f3c770a91573e0990b3d1b2ddd519202150330f40e607862f52767ecdc98e764", "9e55faa76cd49979eeeee0059acf89de52958f5f3fb37df328b16bcfb0229f77", "681bf2cb2674d2a4a3d1b57a113dda05e6a919757e8bacef8209b7c086bd4009", "3952dcbb82a8f28836924a04a940e3c2ab112b92c84a5f93267ae5531118b881" };
    /// <summary>
    /// After CRs are removed and the text is trimmed, only two outputs are accepted. "native"
    /// returns false, and "atv29" with the four known hashes in listed order returns true.
    /// Conflicts, "missing", "orphan-reset" or any other hash throw a localized IOException.
    /// </summary>
    internal static bool ValidateProbeOutput(string s) {
        var output = s.Replace("\r", "").Trim();
        if (output == "TZ_BASE_V1\nnative\nTZ_BASE_END") return false;
        if (output == "TZ_BASE_V1\natv29\n" + string.Join("\n", KnownHashes) + "\nTZ_BASE_END") return true;
        throw new IOException(Localizer.GetMessage("Ugoos.BaseUnknown"));
    }
}
/// <summary>
/// The message joins two localized strings with a space.
/// </summary>
public sealed class NotReadyException : IOException { public NotReadyException() : base(Localizer.GetMessage("Ugoos.NotReady") + " " + Localizer.GetMessage("Ugoos.Prepare")) { } }
public static class X11NetworkRepair {
    /// <summary>
    /// Success needs "DONE=1" and no "ERROR=" in the output. The failure is held so the temp file
    /// and the remote script are both removed first, with cleanup errors ignored. Remote removal
    /// runs even if the push failed.
    /// </summary>
    public static async Task<string> RepairNetworkAsync(IRemoteCall adb, string action) {
        if (action != "check" && action != "apply" && action != "restore" && action != "reconnect") throw new ArgumentException("Invalid network action");
        var local = Path.GetTempFileName();
        // A GUID in "N" format adds 32 hex characters, so concurrent runs get distinct remote
        // paths.
        var remote = "/data/local/tmp/tzh-x11-network-" + Guid.NewGuid().ToString("N") + ".sh";
        string result = null;
        Exception failure = null;
        try {
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("x11-network.sh")) {
                if (source == null) throw new IOException("Missing AOSP network repair payload");
                using (var target = File.Create(local)) source.CopyTo(target);
            }
            await adb.RunAsync(15000, "push", local, remote);
            result = await adb.RunAsync(20000, "shell", "sh", remote, action);
            if (!result.Contains("DONE=1") || result.Contains("ERROR=")) throw new IOException("AOSP network repair: " + result);
        } catch (Exception e) {
            failure = e;
        } finally {
            try { File.Delete(local); } catch { }
        }
        try { await adb.RunAsync(5000, "shell", "rm", "-f", remote); } catch { }
        // Rethrows the captured exception with its original stack trace after cleanup.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
}
}
