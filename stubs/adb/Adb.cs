// Stand-in: adb.exe, the Android Debug Bridge client, talking to the one stand-in TV box that LANBERA_TVBOX names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace TvBox
{
    static class Adb
    {
        sealed class Transport { public string Serial, Id; public bool Usb; }

        static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

        // Mono 6.8 now and then hangs after Main returns (waiting on threads, after a shell command's child process
        // and relay tasks); Environment.Exit ends the process without that wait.
        static void Main(string[] args) { Environment.Exit(Execute(args)); }

        static int Execute(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Box box = Box.Open();
            if (args.Length >= 2 && args[0] == "--box-tool") return Tools.Run(box, args[1], args.Skip(2).ToArray());
            string serial = null, id = null;
            bool usb = false;
            int i = 0;
            for (; i < args.Length && args[i].StartsWith("-"); i++)
            {
                // -P, -H and -L are consumed with their value and ignored here, whereas real adb
                // uses them to pick the server's port, host or socket.
                if (args[i] == "-s") serial = args[++i];
                else if (args[i] == "-t") id = args[++i];
                else if (args[i] == "-d") usb = true;
                else if (args[i] == "-P" || args[i] == "-H" || args[i] == "-L") i++;
            }
            if (i == args.Length) return Fail("adb: no command given");
            string command = args[i];
            string[] rest = args.Skip(i + 1).ToArray();
            List<Transport> transports = Transports(box);
            if (command == "devices")
            {
                Console.WriteLine("List of devices attached");
                foreach (Transport t in transports)
                    Console.WriteLine(rest.Contains("-l")
                        ? string.Format("{0,-22} device {1}product:{2} model:{3} device:{4} transport_id:{5}", t.Serial, t.Usb ? "usb:1-1 " : "",
                            box.Props["ro.product.name"], (box.Props["ro.product.model"] ?? "").Replace(' ', '_'), box.Props["ro.product.device"], t.Id)
                        : t.Serial + "\tdevice");
                Console.WriteLine();
                return 0;
            }
            if (command == "connect" || command == "disconnect")
            {
                string target = rest.FirstOrDefault() ?? "";
                if (target.Length > 0 && !target.Contains(":")) target += ":5555";
                string connected = box == null ? null : box.Adb["connected"];
                if (command == "disconnect")
                {
                    if (connected == null || target.Length > 0 && target != connected) return Fail("error: no such device '" + target + "'");
                    box.Adb["connected"] = null; box.Save();
                    Console.WriteLine("disconnected " + connected);
                    return 0;
                }
                if (connected == target) { Console.WriteLine("already connected to " + target); return 0; }
                if (box == null || box.Adb["tcp"] != "1" || box.Adb["power"] == "off" || !target.EndsWith(":5555") || !Addresses(box).Contains(target.Substring(0, target.Length - 5)))
                {
                    Console.WriteLine("failed to connect to '" + target + "': Connection refused"); // adb's answer, with exit code 0
                    return 0;
                }
                box.Adb["connected"] = target;
                box.Adb["tcp_id"] = box.Adb["transport"] = (box.Adb.Int("transport") + 1).ToString();
                box.Save();
                Console.WriteLine("connected to " + target);
                return 0;
            }
            // Only this one fixed line is printed, whereas real adb also prints its build version
            // and where it is installed.
            if (command == "version") { Console.WriteLine("Android Debug Bridge version 1.0.41 (stand-in)"); return 0; }
            // Both succeed silently without any server process, unlike real adb, which starts or
            // stops its background server.
            if (command == "start-server" || command == "kill-server") return 0;

            List<Transport> chosen = transports.Where(t => (serial == null || t.Serial == serial) && (id == null || t.Id == id) && (!usb || t.Usb)).ToList();
            if (chosen.Count != 1)
                return Fail(serial != null ? "adb: device '" + serial + "' not found" : id != null ? "adb: no device with transport id '" + id + "'"
                    : chosen.Count > 1 ? "adb: more than one device/emulator" : "adb: no devices/emulators found");
            switch (command)
            {
                case "get-serialno": Console.WriteLine(chosen[0].Serial); return 0;
                // The state is always "device" in this stub, whereas real adb can also report
                // states such as offline or bootloader.
                case "get-state": Console.WriteLine("device"); return 0;
                // Any reboot target such as bootloader or recovery is ignored here, whereas real
                // adb reboots into that mode.
                case "reboot": box.Boot(); return 0;
                case "install":
                case "install-multiple":
                    var apks = new List<string>();
                    for (int a = 0; a < rest.Length; a++) if (rest[a] == "--user") a++; else if (!rest[a].StartsWith("-")) apks.Add(rest[a]);
                    string result = box.Install(apks.ToArray(), rest.Contains("-d"));
                    Console.WriteLine(result.StartsWith("Success") ? "Performing Streamed Install\n" + result : result);
                    return result.StartsWith("Success") ? 0 : 1;
                case "pull":
                case "push":
                    if (rest.Length != 2) return Fail("adb: usage: adb " + command + " SOURCE DEST");
                    string from = command == "pull" ? box.Host(rest[0]) : rest[0], to = command == "pull" ? rest[1] : box.Host(rest[1]);
                    // Only single files are copied here, whereas real adb also pushes and pulls
                    // whole directories.
                    if (!File.Exists(from)) return Fail("adb: error: failed to stat remote object '" + rest[0] + "': No such file or directory");
                    if (Directory.Exists(to)) to = Path.Combine(to, Path.GetFileName(from));
                    if (command == "push") Directory.CreateDirectory(Path.GetDirectoryName(to));
                    else if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(to)))) return Fail("adb: error: cannot create '" + rest[1] + "': No such file or directory");
                    File.Copy(from, to, true);
                    // The rate and the time are fixed text here, not measured as real adb does.
                    Console.WriteLine("{0}: 1 file {1}ed, 0 skipped. 12.5 MB/s ({2} bytes in 0.001s)", rest[0], command == "pull" ? "pull" : "push", new FileInfo(to).Length);
                    return 0;
                case "shell":
                    int s = 0;
                    while (s < rest.Length && rest[s].Length == 2 && rest[s][0] == '-') s++;
                    return Shell(box, string.Join(" ", rest.Skip(s)), box.State["adbd"] == "root" ? "0" : "2000");
            }
            return Fail("adb: unknown command " + command);
        }

        static List<Transport> Transports(Box box)
        {
            var list = new List<Transport>();
            if (box == null || box.Adb["power"] == "off") return list;
            if (box.Adb["usb"] == "1") list.Add(new Transport { Serial = box.Props["ro.serialno"], Id = box.Adb["usb_id"] ?? "1", Usb = true });
            if (box.Adb["connected"] != null) list.Add(new Transport { Serial = box.Adb["connected"], Id = box.Adb["tcp_id"] ?? "1" });
            return list;
        }

        /// <summary>The box's IPv4 addresses, from [net] (interface=address/prefix).</summary>
        public static IEnumerable<string> Addresses(Box box) => box.Get("net").Keys.Select(k => (box.Get("net")[k] ?? "").Split('/')[0]).Where(a => a.Length > 0);

        /// <summary>Runs a command line on the box: /bin/sh with the box's tools first in PATH, Android paths under fs/.</summary>
        public static int Shell(Box box, string command, string uid)
        {
            string script = null;
            if (command.Trim().Length == 0 || command.Trim() == "sh") { script = Console.In.ReadToEnd(); command = "sh"; }
            // Plain words for a tool that starts nothing of its own: what sh would do, without starting it.
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (script == null && words.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(command, @"\A[\w./:@%+=, -]*\z")
                && Tools.Names.Contains(words[0]) && !new[] { "su", "sh", "toybox", "stat" }.Contains(words[0]))
            {
                Environment.SetEnvironmentVariable("BOX_UID", uid);
                TextWriter stdout = Console.Out, stderr = Console.Error;
                var output = new StringWriter();
                var errors = new StringWriter();
                Console.SetOut(output); Console.SetError(errors);
                int code = Tools.Run(box, words[0], words.Skip(1).Select(box.ToHost).ToArray());
                Console.SetOut(stdout); Console.SetError(stderr);
                stdout.Write(box.ToAndroid(output.ToString()));
                stderr.Write(box.ToAndroid(errors.ToString()));
                return code;
            }
            var info = new ProcessStartInfo("/bin/sh", "-c " + Quote(box.ToHost(script ?? command)))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = box.Root, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            };
            info.EnvironmentVariables["PATH"] = ToolsDirectory() + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["BOX_UID"] = uid;
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Close();
                Task output = Relay(box, p.StandardOutput, Console.Out), errors = Relay(box, p.StandardError, Console.Error);
                p.WaitForExit();
                Task.WaitAll(output, errors);
                return p.ExitCode;
            }
        }

        static async Task Relay(Box box, StreamReader from, TextWriter to)
        {
            string line;
            while ((line = await from.ReadLineAsync()) != null) { to.Write(box.ToAndroid(line) + "\n"); to.Flush(); }
        }

        /// <summary>A word for Mono's command-line parser and for /bin/sh alike.</summary>
        public static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

        /// <summary>A folder of shims, one per box tool, that start this program in tool mode.</summary>
        static string ToolsDirectory()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string hash;
            using (var md5 = System.Security.Cryptography.MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(exe))).Replace("-", "");
            string dir = Path.Combine(Path.GetTempPath(), "tvbox-tools-" + hash);
            if (Directory.Exists(dir)) return dir;
            string temp = dir + "." + Process.GetCurrentProcess().Id;
            Directory.CreateDirectory(temp);
            string shim = "#!/bin/sh\nexec " + Quote(Process.GetCurrentProcess().MainModule.FileName) + " " + Quote(exe) + " --box-tool \"${0##*/}\" \"$@\"\n";
            foreach (string tool in Tools.Names) File.WriteAllText(Path.Combine(temp, tool), shim);
            Process.Start("chmod", "755 " + string.Join(" ", Tools.Names.Select(t => Quote(Path.Combine(temp, t))))).WaitForExit();
            try { Directory.Move(temp, dir); } catch (IOException) { Directory.Delete(temp, true); }
            return dir;
        }
    }
}
