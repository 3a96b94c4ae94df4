/*
 * Wraps the adb command-line tool so the rest of the program can run device commands, connect to a
 * box and audit it. RunAsync starts one adb process per call against a fixed server port, adds
 * Serial when set, and returns trimmed combined output or throws. ConnectAsync first asks
 * DetectUsbDeviceAsync, which uses a separate serial-less client to verify a USB device, and
 * otherwise runs adb connect and polls get-state until a deadline. FindLanAddressesAsync probes
 * local subnets for open TCP ports, and GetCandidateAddressesAsync merges those hits with the USB
 * device's own addresses. TransferAsync runs the audit off the caller's thread, reporting stages
 * through StatusChanged and keeping any warning in GuardWarning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeviceSetup
{
    public sealed class AdbClient : IRemoteCall, IFileTransfer
    {
        readonly string exe;
        public string Serial;
        /// <summary>
        /// Receives, for each adb call made through this instance: the caller's arguments without
        /// the -P/-s prefix, the exit code (-2 if the process failed to start, -1 on timeout),
        /// elapsed milliseconds, stdout and stderr.
        /// </summary>
        public Action<string[], int, long, string, string> CommandCompleted;
        internal Action<string> StatusChanged;
        string currentSerial;
        string currentGuardWarning;

        /// <summary>
        /// Only getprop queries for these names, sent with Serial set, get one automatic retry
        /// after a timeout.
        /// </summary>
        static readonly HashSet<string> safeProps = new HashSet<string>(StringComparer.Ordinal)
        {
            "ro.product.brand", "ro.product.model", "ro.product.name", "ro.product.device",
            "ro.serialno", "ro.build.fingerprint", "ro.build.version.sdk",
            "ro.build.version.release", "ro.build.version.incremental", "ro.board.platform",
            "ro.product.cpu.abi"
        };
        internal string ConnectedSerial
        {
            get { return currentSerial; }
            private set { currentSerial = value; }
        }
        internal string GuardWarning
        {
            get { return currentGuardWarning; }
            private set { currentGuardWarning = value; }
        }
        /// <summary>
        /// Builds the error for a failed adb call. Empty output becomes a localized message plus
        /// the exit code. Known prefixes are stripped in order for matching only, so "adb: error:
        /// device offline" reduces to "device offline" and yields a ShellException (an IOException
        /// subtype, given the return type), while the message keeps the original text.
        /// </summary>
        internal static IOException CreateError(string text, int exitCode)
        {
            string message = String.IsNullOrWhiteSpace(text)
                ? Localizer.GetMessage("Adb.EmptyError") + exitCode
                : text.Trim();
            string normalized = message.ToLowerInvariant();
            string[] prefixes = {"adb.exe: ", "adb: ", "error: "};
            foreach (string prefix in prefixes)
                if (normalized.StartsWith(prefix, StringComparison.Ordinal))
                    normalized = normalized.Substring(prefix.Length);
            if (normalized == "closed" || normalized == "device offline" ||
                normalized == "connection reset by peer")
                return new ShellException(message);
            return new IOException(message);
        }
        /// <summary>
        /// Handler exceptions are swallowed so an observer can never change the outcome of the adb
        /// call.
        /// </summary>
        void NotifyExecute(string[] args, int exitCode, long elapsedMs,
            string stdout, string stderr)
        {
            try { if (CommandCompleted != null) CommandCompleted(args, exitCode, elapsedMs, stdout, stderr); }
            catch { }
        }
        public AdbClient(string exe) { this.exe = exe; }

        public async Task<string> RunAsync(int timeoutMs, params string[] args)
        {
            // -P selects the adb server port; -s is inserted before the caller's arguments so it
            // applies to the whole command.
            var fullArguments = new List<string> { "-P", "15037" };
            if (Serial != null)
            {
                fullArguments.Add("-s");
                fullArguments.Add(Serial);
            }
            fullArguments.AddRange(args);
            // Every argument is quoted, so values containing spaces or quotes reach adb as a
            // single argument.
            var startInfo = new ProcessStartInfo(exe,
                string.Join(" ", fullArguments.Select(QuoteArgument)));
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            // Requires exactly "shell getprop <name>" with a listed name; any other command has no
            // retry.
            bool isPropQuery = Serial != null
                && args.Length == 3 && args[0] == "shell"
                && args[1] == "getprop"
                && safeProps.Contains(args[2]);
            // The loop repeats only through the timeout retry below, and isPropQuery is cleared
            // first, so there are at most two attempts.
            while (true)
            {
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    try
                    {
                        process.Start();
                    }
                    catch (Exception ex)
                    {
                        // The exception type name goes in the stderr slot; the original exception
                        // is rethrown unchanged.
                        NotifyExecute(args, -2, stopwatch.ElapsedMilliseconds, "", ex.GetType().Name);
                        throw;
                    }

                    // Both pipes are drained concurrently before waiting, so the child cannot
                    // stall on a full output buffer while this side waits for it to exit.
                    Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> stderrTask = process.StandardError.ReadToEndAsync();
                    // WaitForExit blocks, so it runs on the thread pool to keep this method
                    // asynchronous.
                    bool exited = await Task.Run(() => process.WaitForExit(timeoutMs));
                    if (!exited)
                    {
                        try
                        {
                            // Kill may fail if the process exited just after the wait; that
                            // failure is ignored.
                            process.Kill();
                        }
                        catch
                        {
                        }

                        NotifyExecute(args, -1, stopwatch.ElapsedMilliseconds, "", "timeout");
                        if (isPropQuery)
                        {
                            isPropQuery = false;
                            continue;
                        }

                        throw new ShellException(
                            Localizer.GetMessage("ADB не ответил вовремя. Проверьте питание "
                                + "и соединение бокса."));
                    }

                    string stdout = await stdoutTask;
                    string stderr = await stderrTask;
                    NotifyExecute(args, process.ExitCode, stopwatch.ElapsedMilliseconds, stdout, stderr);
                    // stdout and stderr are joined with a newline; when stderr is empty, the Trim
                    // below leaves just stdout, e.g. "device\n\n" becomes "device".
                    string combinedOutput = stdout + "\n" + stderr;
                    if (process.ExitCode != 0)
                        throw CreateError(combinedOutput, process.ExitCode);
                    return combinedOutput.Trim();
                }
            }
        }

        /// <summary>
        /// Quotes for the Windows argument rules: backslashes are doubled only when they precede a
        /// quote or the closing quote. Trace: a\"b becomes "a\\\"b", and C:\dir\ becomes
        /// "C:\dir\\", while a lone inner backslash as in d\x stays single.
        /// </summary>
        public static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append(ch);
                }
                else
                {
                    builder.Append('\\', backslashes);
                    builder.Append(ch);
                }
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        internal static bool ContainsDevice(string devicesOutput, string serial)
        {
            // The serial must start with a letter or digit and be at most 128 characters from
            // letters, digits, '_' and '-'; anything else, including null, fails before any line
            // is examined.
            if (!Regex.IsMatch(serial ?? "", @"\A[A-Za-z0-9][A-Za-z0-9_-]{0,127}\z"))
                return false;
            return devicesOutput.Split('\n').Any(line =>
            {
                // A null separator array splits on whitespace, and empty entries are dropped, so
                // runs of spaces in the devices -l columns do not produce blank fields.
                string[] fields = line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
                // The second field must be exactly "device", so offline or unauthorized entries
                // never match, and the fixed model, product and device tags must all be present.
                return fields.Length >= 5 && fields[0] == serial && fields[1] == "device"
                    && fields.Contains("model:W2") && fields.Contains("product:p281")
                    && fields.Contains("device:p281");
            });
        }

        internal static IEnumerable<string> ParseWlanAddresses(string text)
        {
            foreach (Match match in Regex.Matches(text,
                @"(?m)^\d+:\s+(?:wlan0|eth0)(?:@[^\s]+)?\s+inet\s+([0-9.]+)/\d+\s"))
            {
                string address;
                try
                {
                    address = DeviceRules.ParseAdbEndpoint(match.Groups[1].Value);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                yield return address;
            }
        }

        /// <summary>
        /// Returns the verified USB serial with its interface addresses, or (null, empty) if any
        /// check fails or any IOException occurs. A fresh client is used so this instance's Serial
        /// is neither applied to nor changed by the probe.
        /// </summary>
        async Task<KeyValuePair<string, string[]>> DetectUsbDeviceAsync()
        {
            var probe = new AdbClient(exe);
            try
            {
                string devicesOutput = await probe.RunAsync(5000, "devices", "-l");
                // A plain substring check skips all further adb calls when no line can match.
                if (devicesOutput.Contains("model:W2"))
                {
                    // -d targets the single USB device; if adb cannot choose one, the call throws
                    // and the catch below returns the empty result.
                    string serial = (await probe.RunAsync(3000, "-d", "get-serialno")).Trim();
                    if (ContainsDevice(devicesOutput, serial))
                    {
                        // Setting Serial on the probe makes the getprop calls target this device
                        // and qualify for the timeout retry.
                        probe.Serial = serial;
                        string fingerprint = await probe.RunAsync(4000, "shell", "getprop", "ro.build.fingerprint");
                        if (fingerprint.Trim() == DeviceRules.BuildFingerprint)
                        {
                            string deviceSerial = await probe.RunAsync(4000, "shell", "getprop", "ro.serialno");
                            // The serial reported by the system must equal the one adb listed, so
                            // a device whose properties disagree is rejected.
                            if (deviceSerial.Trim() == serial)
                            {
                                string ipOutput = await probe.RunAsync(4000, "shell", "ip", "-o", "-4", "addr",
                                    "show", "scope", "global");
                                return new KeyValuePair<string, string[]>(serial,
                                    ParseWlanAddresses(ipOutput).Distinct().ToArray());
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }

            return new KeyValuePair<string, string[]>(null, new string[0]);
        }

        internal async Task<List<string>> GetCandidateAddressesAsync()
        {
            KeyValuePair<string, string[]> devices = await DetectUsbDeviceAsync();
            List<string> lanAddresses = await FindLanAddressesAsync();
            // LAN hits carry a port ("host:port"), joined with the USB addresses; duplicates are
            // removed and the result is sorted as strings.
            return lanAddresses.Concat(devices.Value).Distinct().OrderBy(s => s).ToList();
        }

        /// <summary>
        /// If the normalized target is one of the USB device's own addresses, commands switch to
        /// the USB serial and ConnectedSerial is set; otherwise ConnectedSerial stays null and a
        /// network connection is attempted.
        /// </summary>
        public async Task ConnectAsync(string target, Action<string> progress)
        {
            Serial = DeviceRules.ParseAdbEndpoint(target);
            ConnectedSerial = null;
            KeyValuePair<string, string[]> devices = await DetectUsbDeviceAsync();
            if (devices.Value.Contains(Serial))
            {
                Serial = ConnectedSerial = devices.Key;
                progress("TANIX W2 · USB ADB · " + target);
                return;
            }

            progress(Localizer.GetMessage("Подключение к ") + Serial
                + Localizer.GetMessage(". Если на телевизоре запрос отладки — "
                    + "разрешите его с отметкой «Всегда»."));
            // adb connect can exit with code 0 even when it fails, so its text is kept and
            // inspected in the loop below; a non-zero exit throws here.
            string connectResult = await RunAsync(12000, "connect", Serial);
            // Polls every 1.5 seconds for up to 120 seconds, leaving time for the debugging prompt
            // on the screen to be accepted; get-state errors while unauthorized count as not
            // ready.
            DateTime deadline = DateTime.UtcNow.AddSeconds(120.0);
            do
            {
                try
                {
                    string state = await RunAsync(5000, "get-state");
                    if (state.Trim() == "device")
                        return;
                }
                catch (IOException)
                {
                }

                // connectResult never changes, so a refusal text ends the wait after the first
                // failed state check instead of running until the deadline.
                if (connectResult.Contains("refused") || connectResult.Contains("10060")
                    || connectResult.Contains("failed to connect"))
                    throw new IOException(
                        Localizer.GetMessage("ADB недоступен. Включите USB/сетевую отладку "
                            + "на боксе и проверьте IP. ") + connectResult);
                await Task.Delay(1500);
            }
            while (DateTime.UtcNow < deadline);

            throw new IOException(
                Localizer.GetMessage("Бокс не разрешил отладку. Подтвердите запрос на "
                    + "телевизоре и повторите подключение."));
        }

        public static async Task<List<string>> FindLanAddressesAsync()
        {
            var candidates = new HashSet<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    byte[] local = info.Address.GetAddressBytes();
                    byte[] mask = info.IPv4Mask.GetAddressBytes();
                    for (int host = 1; host < 255; host++)
                    {
                        byte[] candidate = { local[0], local[1], local[2], (byte) host };
                        if (candidate[3] != local[3]
                            && (candidate[3] & mask[3]) == (local[3] & mask[3]))
                        {
                            string address = new IPAddress(candidate).ToString();
                            try
                            {
                                DeviceRules.ParseAdbEndpoint(address);
                                candidates.Add(address);
                            }
                            catch (ArgumentException)
                            {
                            }
                        }
                    }
                }
            }

            var found = new List<string>();
            // At most 32 hosts are probed at once; each probe tries both ports in turn.
            var throttle = new SemaphoreSlim(32);
            Func<string, Task> probeAsync = async host =>
            {
                await throttle.WaitAsync();
                try
                {
                    foreach (int port in new[] { 5555, 1325 })
                    {
                        try
                        {
                            using (var client = new TcpClient())
                            {
                                Task connectTask = client.ConnectAsync(host, port);
                                // A connect gets 350 ms; if the delay wins, disposing the client
                                // abandons the attempt. Awaiting a finished connect surfaces a
                                // refusal, which the catch swallows.
                                if (await Task.WhenAny(connectTask, Task.Delay(350)) == connectTask)
                                {
                                    await connectTask;
                                    // Probes complete on different threads, so additions to the
                                    // shared list are locked.
                                    lock (found)
                                        found.Add(host + ":" + port);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    throttle.Release();
                }
            };
            // At most 1024 candidate hosts are probed, taken in set enumeration order.
            await Task.WhenAll(candidates.Take(1024).Select(probeAsync));
            return found.OrderBy(s => s).ToList();
        }

        async Task IFileTransfer.TransferAsync(string serial, DeviceProfile profile, string logDirectory,
            Action<string> log)
        {
            Directory.CreateDirectory(logDirectory);
            log(Localizer.GetMessage("Guard.InstallStart"));
            // Cleared first so a warning from an earlier run does not carry over; the callback
            // passed to RunAudit sets it.
            GuardWarning = null;
            if (StatusChanged != null)
                StatusChanged("guard_start");
            try
            {
                // RunAudit runs inside Task.Run, off the caller's thread, and receives
                // ConnectedSerial, which is non-null only after a USB match in ConnectAsync.
                await Task.Run(() => IocScanner.RunAudit(exe, serial, logDirectory, log,
                    CancellationToken.None, true, profile,
                    warning => GuardWarning = warning, StatusChanged, true, ConnectedSerial));
                if (StatusChanged != null)
                    StatusChanged(GuardWarning == null ? "guard_passed" : "guard_passed_with_warning");
            }
            catch (BlockedAccessException)
            {
                if (StatusChanged != null)
                    StatusChanged("guard_signature_blocked");
                throw;
            }
            catch (Exception)
            {
                if (StatusChanged != null)
                    StatusChanged("guard_incomplete");
                throw;
            }
        }
    }
}
