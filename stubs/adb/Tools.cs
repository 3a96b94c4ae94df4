// Stand-in: the TV box's own command-line tools (getprop, pm, cmd, dumpsys, settings, appops, am, content, ...), answering from box.ini and fs/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TvBox
{
    static class Tools
    {
        public static readonly string[] Names = { "getprop", "pm", "cmd", "dumpsys", "settings", "appops", "am", "content", "input", "id", "su", "magisk", "ip", "df", "logcat", "ps", "ss", "restorecon", "toybox", "stat", "chown", "sh" };
        const string Handover = "info.lanbera.home.handover";
        static Box box;
        static string uid;

        // Paths go out as the host sees them, so that scripts can use them; adb.exe shows them as Android paths again.
        static int Out(string text, int code = 0) { Console.Write(box.ToHost(text.Length == 0 || text.EndsWith("\n") ? text : text + "\n")); return code; }
        static int Err(string text, int code = 1) { Console.Error.WriteLine(box.ToHost(text)); return code; }
        static int NotFound(string name) => Err("/system/bin/sh: " + name + ": not found", 127);
        static int Unknown(string command, string package) => Err("Exception occurred while executing '" + command + "':\njava.lang.IllegalArgumentException: Unknown package: " + package, 255);

        /// <summary>Options with a value are named in valued; the rest are flags or positional words.</summary>
        static Dictionary<string, string> Options(IEnumerable<string> args, out List<string> words, params string[] valued)
        {
            var options = new Dictionary<string, string>();
            words = new List<string>();
            string[] a = args.ToArray();
            for (int i = 0; i < a.Length; i++)
                if (valued.Contains(a[i]) && i + 1 < a.Length) options[a[i]] = a[++i];
                else if (a[i].Length > 1 && a[i][0] == '-' && !char.IsDigit(a[i][1])) options[a[i]] = "";
                else words.Add(a[i]);
            return options;
        }

        public static int Run(Box b, string name, string[] args)
        {
            box = b;
            uid = Environment.GetEnvironmentVariable("BOX_UID") ?? "2000";
            if (box == null) return Err(name + ": no box");
            switch (name)
            {
                case "getprop":
                    if (args.Length == 0) return Out(string.Join("\n", box.Props.Keys.Where(k => !k.StartsWith("#")).OrderBy(k => k).Select(k => "[" + k + "]: [" + box.Props[k] + "]")));
                    return Out((box.Props[args[0]] ?? (args.Length > 1 ? args[1] : "")) + "\n");
                case "pm": return Package(args);
                case "cmd": return args.Length > 0 && args[0] == "package" ? Package(args.Skip(1).ToArray()) : Err("cmd: Can't find service: " + args.FirstOrDefault(), 20);
                case "dumpsys": return Dumpsys(args);
                case "settings": return Settings(args);
                case "appops": return AppOps(args);
                case "am": return Am(args);
                case "content": return Content(args);
                case "input":
                    string key = args.Length == 2 && args[0] == "keyevent" ? args[1] : "";
                    if (key == "KEYCODE_WAKEUP" || key == "224") box.State["awake"] = "1";
                    else if (key == "KEYCODE_SLEEP" || key == "223") box.State["awake"] = "0";
                    else if (key == "KEYCODE_HOME" || key == "3") box.State["focus"] = box.ResolveHome();
                    box.Save();
                    return 0;
                case "id":
                    string user = uid == "0" ? "0(root)" : uid == "2000" ? "2000(shell)" : uid;
                    return Out(args.Contains("-u") ? uid : "uid=" + user + " gid=" + user + " groups=" + user + " context=u:r:" + (uid == "0" ? "su" : "shell") + ":s0");
                case "su": return Su(args);
                case "magisk": return Magisk(args);
                case "ip":
                    int index = 1;
                    var lines = new List<string>();
                    if (!args.Contains("global")) lines.Add("1: lo    inet 127.0.0.1/8 scope host lo\\       valid_lft forever preferred_lft forever");
                    foreach (string nic in box.Get("net").Keys.Where(k => !k.StartsWith("#")))
                        lines.Add(++index + ": " + nic + "    inet " + box.Get("net")[nic] + " scope global " + nic + "\\       valid_lft forever preferred_lft forever");
                    return Out(string.Join("\n", lines));
                case "df":
                    long size = box.State.Int("size_kb"), free = box.State.Int("free_kb");
                    return Out("Filesystem       1K-blocks    Used Available Use% Mounted on\n/dev/block/dm-8 " + size + " " + (size - free) + " " + free + " " + (size == 0 ? 0 : (size - free) * 100 / size) + "% /data");
                case "logcat":
                    string log = Path.Combine(box.Dir, "logcat.txt");
                    string[] all = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                    int tail = args.Contains("-t") ? int.Parse(args[Array.IndexOf(args, "-t") + 1]) : all.Length;
                    return Out(string.Join("\n", all.Skip(Math.Max(0, all.Length - tail))));
                case "ps":
                    string focus = box.Focus().Split('/')[0];
                    return Out("NAME\n" + string.Join("\n", box.State.List("processes").Concat(focus.Length > 0 ? new[] { focus } : new string[0])));
                case "ss": return Out("Netid State Recv-Q Send-Q Local Address:Port Peer Address:Port Process");
                case "restorecon":
                case "chown": return 0;
                case "toybox":
                    if (args.Length == 0) return Out(string.Join(" ", Names));
                    if (Names.Contains(args[0])) return Run(box, args[0], args.Skip(1).ToArray());
                    return Exec("/bin/sh", "-c 'exec \"$0\" \"$@\"' " + string.Join(" ", args.Select(Adb.Quote)));
                case "stat":
                    // Owners as on the box: an app's data folder belongs to the app's uid, the rest to root.
                    int f = Array.IndexOf(args, "-c");
                    if (f < 0 || f + 2 >= args.Length) return Exec("/usr/bin/stat", string.Join(" ", args.Select(Adb.Quote)));
                    int code = 0;
                    foreach (string path in args.Skip(f + 2))
                    {
                        string owner = box.Owner(box.ToAndroid(path)).ToString();
                        code |= Exec("/usr/bin/stat", "-c " + Adb.Quote(args[f + 1].Replace("%u", owner).Replace("%g", owner)) + " " + Adb.Quote(path));
                    }
                    return code;
                case "sh":
                    if (args.Length > 0 && args[0] == "-c") return Exec("/bin/sh", "-c " + string.Join(" ", args.Skip(1).Select(a => Adb.Quote(box.ToHost(a)))));
                    string script = args.Length == 0 ? Console.In.ReadToEnd() : File.Exists(args[0]) ? File.ReadAllText(args[0]) : null;
                    if (script == null) return Err("sh: " + box.ToAndroid(args[0]) + ": No such file or directory", 127);
                    return Exec("/bin/sh", "-c " + Adb.Quote(box.ToHost(script)) + " sh " + string.Join(" ", args.Skip(1).Select(Adb.Quote)));
            }
            return NotFound(name);
        }

        static int Exec(string file, string arguments, string asUid = null)
        {
            Console.Out.Flush();
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            if (asUid != null) info.EnvironmentVariables["BOX_UID"] = asUid;
            using (Process p = Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }
        }

        static int Su(string[] args)
        {
            if ((box.State["su"] ?? "none") == "none") return NotFound("su");
            string target = "0";
            int i = 0;
            if (i < args.Length && !args[i].StartsWith("-")) { target = args[i] == "root" ? "0" : args[i] == "shell" ? "2000" : args[i]; i++; }
            if (i < args.Length && args[i] == "-c") return Exec("/bin/sh", "-c " + Adb.Quote(string.Join(" ", args.Skip(i + 1))), target);
            if (i < args.Length) return Exec("/bin/sh", "-c 'exec \"$0\" \"$@\"' " + string.Join(" ", args.Skip(i).Select(Adb.Quote)), target);
            return Exec("/bin/sh", "-c " + Adb.Quote(box.ToHost(Console.In.ReadToEnd())), target);
        }

        static int Magisk(string[] args)
        {
            int version = box.State.Int("magisk");
            if (version == 0) return NotFound("magisk");
            if (args.Contains("-V")) return Out(version.ToString());
            if (args.Contains("-v")) return Out(version / 1000 + "." + version % 1000 / 100 + ":MAGISK:R");
            if (args.Length == 2 && args[0] == "--install-module")
            {
                if (uid != "0") return Err("Permission denied");
                string work = box.Host("/data/adb/modules_update/.install");
                if (Directory.Exists(work)) Directory.Delete(work, true);
                try { ZipFile.ExtractToDirectory(args[1], work); }
                catch (Exception e) when (e is IOException || e is InvalidDataException) { return Err("! Unzip error"); }
                string id = File.Exists(work + "/module.prop") ? File.ReadAllLines(work + "/module.prop").Where(l => l.StartsWith("id=")).Select(l => l.Substring(3).Trim()).FirstOrDefault() : null;
                if (string.IsNullOrEmpty(id)) { Directory.Delete(work, true); return Err("! This zip is not a Magisk module!"); }
                string target = box.Host("/data/adb/modules_update/" + id), live = box.Host("/data/adb/modules/" + id);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(work, target);
                Directory.CreateDirectory(live);
                File.Copy(target + "/module.prop", live + "/module.prop", true);
                File.WriteAllText(live + "/update", "");
                return Out("- Current boot slot: _a\n- Installing " + id + "\n- Copying files\n- Done");
            }
            return Err("Usage: magisk [applet [arguments]...]");
        }

        // pm and cmd package
        static int Package(string[] args)
        {
            List<string> w;
            Dictionary<string, string> o = Options(args, out w, "--user", "--query-flags", "-a", "-c", "-p", "-n", "-t");
            string sub = w.FirstOrDefault() ?? "";
            string target = w.Count > 1 ? w[w.Count - 1] : null;
            string pkg = target == null ? null : target.Split('/')[0];
            Section p = pkg == null ? null : box.Package(pkg);
            switch (sub)
            {
                case "list":
                    if (w.Count > 1 && w[1] == "permissions") return Out("All Permissions:\n\n" + string.Join("\n", box.State.List("permissions").Select(x => "permission:" + x)));
                    string filter = w.Count > 2 ? w[2] : "";
                    return Out(string.Join("\n", box.Packages.OrderBy(Box.PackageName)
                        .Where(x => (box.Installed(x) || o.ContainsKey("-u")) && (!o.ContainsKey("-s") || x["system"] != null) && (!o.ContainsKey("-3") || x["system"] == null)
                            && (!o.ContainsKey("-d") || !box.Enabled(x)) && (!o.ContainsKey("-e") || box.Enabled(x)) && Box.PackageName(x).Contains(filter))
                        .Select(x => "package:" + (o.ContainsKey("-f") ? x["path"] + "=" : "") + Box.PackageName(x) + (o.ContainsKey("-U") ? " uid:" + x["uid"] : ""))));
                case "path":
                    if (!box.Installed(p)) return 1;
                    return Out(string.Join("\n", new[] { p["path"] }.Concat(p.List("splits")).Select(x => "package:" + x)));
                case "grant":
                    pkg = w.Count > 2 ? w[1] : null; p = pkg == null ? null : box.Package(pkg);
                    if (!box.Installed(p)) return Unknown("grant", pkg);
                    if (!p.List("permissions").Contains(target)) return Err("Exception occurred while executing 'grant':\njava.lang.SecurityException: Package " + pkg + " has not requested permission " + target, 255);
                    p.SetList("granted", p.List("granted").Concat(new[] { target }));
                    box.Save();
                    return 0;
                case "enable":
                case "disable":
                case "disable-user":
                case "default-state":
                    if (!box.Installed(p)) return Unknown(sub, pkg);
                    string state = sub == "enable" ? "enabled" : sub == "default-state" ? "default" : sub == "disable" ? "disabled" : "disabled-user";
                    if (target.Contains("/"))
                    {
                        string cls = Box.FullClass(pkg, target.Split('/')[1]);
                        p.SetList("disabled", sub.StartsWith("disable") ? p.List("disabled").Concat(new[] { cls }) : p.List("disabled").Where(x => x != cls));
                        box.Save();
                        return Out("Component {" + pkg + "/" + cls + "} new state: " + state);
                    }
                    p["enabled"] = (sub == "enable" ? 1 : sub == "default-state" ? 0 : sub == "disable" ? 2 : 3).ToString();
                    box.Save();
                    return Out("Package " + pkg + " new state: " + state);
                case "uninstall":
                    if (!box.Installed(p)) return Out("Failure [DELETE_FAILED_INTERNAL_ERROR]", 1);
                    if (p["system"] != null) p["installed"] = "0";
                    else
                    {
                        box.RemoveCode(p);
                        string data = box.Host("/data/user/0/" + pkg);
                        if (Directory.Exists(data)) Directory.Delete(data, true);
                        box.Sections.Remove(p);
                    }
                    box.Save();
                    return Out("Success");
                case "uninstall-system-updates":
                    if (p == null || p["system"] == null) return Out("Failure [not a system app: " + pkg + "]", 1);
                    if (p["path"] != p["system"])
                    {
                        box.RemoveCode(p);
                        Dictionary<string, string> m = Box.ReadManifest(box.Host(p["system"]));
                        p["path"] = p["system"];
                        p["splits"] = null;
                        if (m != null) p["versionCode"] = m["versionCode"];
                        box.Save();
                    }
                    return Out("Success");
                case "set-home-activity":
                    string home = target == null || !target.Contains("/") ? null : Box.Short(pkg, target.Split('/')[1]);
                    if (!box.Components("home").Contains(home)) return Out("Error: Failed to set default home.", 1);
                    box.State["home"] = home;
                    box.Save();
                    return Out("Success");
                case "resolve-activity":
                case "query-activities":
                    bool withDisabled = o.ContainsKey("--query-flags") && (int.Parse(o["--query-flags"]) & 512) != 0;
                    string kind = o.ContainsKey("-n") ? null : (o.ContainsKey("-c") ? o["-c"] : "").EndsWith(".HOME") ? "home" : (o.ContainsKey("-c") ? o["-c"] : "").EndsWith(".LEANBACK_LAUNCHER") ? "leanback" : "activities";
                    string only = o.ContainsKey("-p") ? o["-p"] : null;
                    string[] found = kind == null
                        ? new[] { "home", "leanback", "activities" }.SelectMany(k => box.Components(k)).Where(c => c == Box.Short(o["-n"].Split('/')[0], o["-n"].Split('/')[1])).Take(1).ToArray()
                        : box.Components(kind, withDisabled).Where(c => only == null || c.StartsWith(only + "/")).Distinct().ToArray();
                    if (sub == "query-activities") return Out(string.Join("\n", found));
                    string chosen = kind == "home" ? box.ResolveHome(only, withDisabled) : found.Length == 1 ? found[0] : found.Length == 0 ? null : "android/com.android.internal.app.ResolverActivity";
                    if (chosen == null) return Out("No activity found");
                    string head = "priority=0 preferredOrder=0 match=0x108000 specificIndex=-1 isDefault=" + (chosen == box.State["home"] ? "true" : "false");
                    if (o.ContainsKey("--brief")) return Out(head + "\n" + chosen);
                    string[] parts = chosen.Split('/');
                    return Out(head + "\nActivityInfo:\n  name=" + Box.FullClass(parts[0], parts[1]) + "\n  packageName=" + parts[0] + "\n  enabled=true exported=true directBootAware=false\n  taskAffinity=" + parts[0] + " targetActivity=null persistableMode=PERSIST_ROOT_ONLY");
            }
            return Err("Unknown command: " + sub);
        }

        static int Dumpsys(string[] args)
        {
            string service = args.FirstOrDefault() ?? "";
            var text = new StringBuilder();
            switch (service)
            {
                case "package":
                    foreach (Section p in box.Packages.Where(x => args.Length < 2 || Box.PackageName(x) == args[1]))
                    {
                        string name = Box.PackageName(p), path = p["path"] ?? "";
                        text.Append("Packages:\n  Package [" + name + "] (" + ((uint)name.GetHashCode()).ToString("x7") + "):\n    userId=" + p["uid"] + "\n")
                            .Append("    codePath=" + path.Substring(0, Math.Max(0, path.LastIndexOf('/'))) + "\n    versionCode=" + p["versionCode"] + " minSdk=28 targetSdk=34\n")
                            .Append("    flags=[ " + (p["system"] != null ? "SYSTEM " : "") + "HAS_CODE ALLOW_CLEAR_USER_DATA ]\n");
                        if (p.List("permissions").Length > 0) text.Append("    requested permissions:\n" + string.Concat(p.List("permissions").Select(x => "      " + x + "\n")));
                        text.Append("    User 0: ceDataInode=" + (4000 + p.Int("uid")) + " installed=" + (box.Installed(p) ? "true" : "false") + " hidden=false suspended=false distractionFlags=0 stopped=false notLaunched=false enabled=" + p.Int("enabled") + " instant=false virtual=false\n");
                        if (p.List("granted").Length > 0) text.Append("      runtime permissions:\n" + string.Concat(p.List("granted").Select(x => "        " + x + ": granted=true, flags=[ USER_SENSITIVE_WHEN_GRANTED ]\n")));
                        if (p.List("disabled").Length > 0) text.Append("      disabledComponents:\n" + string.Concat(p.List("disabled").Select(x => "        " + x + "\n")));
                    }
                    if (text.Length == 0 && args.Length > 1) text.Append("Unable to find package: " + args[1] + "\n");
                    break;
                case "window":
                    string focus = box.Focus();
                    string shown = focus.Length == 0 ? "null" : "Window{5f3a2c1 u0 " + focus.Split('/')[0] + "/" + Box.FullClass(focus.Split('/')[0], focus.Split('/')[1]) + "}";
                    text.Append("WINDOW MANAGER WINDOWS (dumpsys window windows)\n  mCurrentFocus=" + shown + "\n  mFocusedApp=" + (focus.Length == 0 ? "null" : "ActivityRecord{9c1d2e u0 " + focus + " t12}") + "\n  mScreenOn=" + (box.State["awake"] == "0" ? "false" : "true") + "\n");
                    break;
                case "accessibility":
                    Section secure = box.Get("secure");
                    string[] enabled = (secure["enabled_accessibility_services"] ?? "").Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] bound = secure["accessibility_enabled"] != "1" ? new string[0] : enabled.Where(c => c.Contains("/") && box.Components("services").Contains(Box.Short(c.Split('/')[0], c.Split('/')[1]))).ToArray();
                    text.Append("ACCESSIBILITY MANAGER (dumpsys accessibility)\n\ncurrentUserId=0\nUser state[\n     attributes:{id=0, touchExplorationEnabled=false, serviceHandlesDoubleTap=false}\n")
                        .Append("     Bound services:{" + string.Join(", ", bound.Select(c => "Service[label=" + box.Package(c.Split('/')[0])["label"] + ", feedbackType[FEEDBACK_GENERIC], capabilities=1, eventTypes=TYPES_ALL_MASK, notificationTimeout=0, requestA11yBtn=false]")) + "}\n")
                        .Append("     Enabled services:{" + string.Join(", ", enabled.Select(c => "{" + c + "}")) + "}\n     Binding services:{}\n     Crashed services:{}\n]\n");
                    break;
                case "ethernet":
                case "wifi":
                    string nic = service == "ethernet" ? "eth0" : "wlan0", file = box.Host("/sys/class/net/" + nic + "/address");
                    string mac = File.Exists(file) ? File.ReadAllText(file).Trim() : null;
                    if (service == "ethernet") text.Append("Current Ethernet state: \n" + (mac == null ? "" : "  eth0: EthernetNetworkFactory$NetworkInterfaceState{ iface: eth0, up: true, hwAddress: " + mac + ", networkCapabilities: [ Transports: ETHERNET ] }\n"));
                    else text.Append(mac == null ? "Wi-Fi is disabled\n" : "Wi-Fi is enabled\nmWifiInfo SSID: \"box-lan\", BSSID: 02:00:00:00:00:00, MAC: " + mac + ", Security type: 2, Supplicant state: COMPLETED\nmWifiLogProto.isMacRandomizationOn=false\nwifi_sta_factory_mac_address=" + mac + "\n");
                    break;
                default: return Out("Can't find service: " + service);
            }
            return Out(text.ToString());
        }

        static int Settings(string[] args)
        {
            List<string> w;
            Options(args, out w, "--user");
            if (w.Count < 2) return Err("usage: settings [--user USER] get|put|delete|list NAMESPACE [KEY [VALUE]]");
            Section s = box.Get(w[1]);
            string key = w.Count > 2 ? w[2] : null;
            switch (w[0])
            {
                case "get": return Out(s[key] ?? "null");
                case "put": s[key] = string.Join(" ", w.Skip(3)); box.Save(); return 0;
                case "delete": bool had = s[key] != null; s[key] = null; box.Save(); return Out("Deleted " + (had ? 1 : 0) + " rows");
                case "list": return Out(string.Join("\n", s.Keys.Where(k => !k.StartsWith("#")).Select(k => k + "=" + s[k])));
            }
            return Err("Invalid command: " + w[0]);
        }

        static int AppOps(string[] args)
        {
            List<string> w;
            Options(args, out w, "--user", "--uid");
            string verb = w.FirstOrDefault() ?? "";
            if (verb == "write-settings") return Out("Current settings written.");
            Section p = w.Count > 1 ? box.Package(w[1]) : null;
            if (!box.Installed(p)) return Err("Error: Unknown package: " + (w.Count > 1 ? w[1] : ""), 255);
            string op = w.Count > 2 ? w[2] : null;
            string[] ops = p.List("ops").Where(x => op == null || x.StartsWith(op + ":")).ToArray();
            if (verb == "set" && w.Count == 4)
            {
                p.SetList("ops", p.List("ops").Where(x => !x.StartsWith(op + ":")).Concat(new[] { op + ":" + w[3] }));
                box.Save();
                return 0;
            }
            if (verb != "get") return Err("Unknown command: " + verb);
            if (ops.Length == 0) return Out("No operations." + (op == null ? "" : "\nDefault mode: " + (op == "ACCESS_RESTRICTED_SETTINGS" ? "allow" : "default")));
            return Out(string.Join("\n", ops.Select(x => x.Replace(":", ": ") + "; time=+1m2s ago")));
        }

        static int Am(string[] args)
        {
            List<string> w;
            Dictionary<string, string> o = Options(args, out w, "--user", "-a", "-c", "-n", "-d", "-t");
            switch (w.FirstOrDefault())
            {
                case "get-current-user": return Out(box.State["user"] ?? "0");
                case "get-started-user-state": return Out(w.Count > 1 && w[1] == (box.State["user"] ?? "0") ? "RUNNING_UNLOCKED" : "User is not started: " + w.LastOrDefault(), 0);
                case "force-stop":
                    if (w.Count > 1 && box.Focus().StartsWith(w[1] + "/")) { box.State["focus"] = box.ResolveHome(); box.Save(); }
                    return 0;
                case "start":
                    string target = o.ContainsKey("-n") ? o["-n"] : (o.ContainsKey("-c") && o["-c"].EndsWith(".HOME") ? box.ResolveHome() : null) ?? "";
                    string intent = "Intent { " + (o.ContainsKey("-a") ? "act=" + o["-a"] + " " : "") + (o.ContainsKey("-c") ? "cat=[" + o["-c"] + "] " : "") + "cmp=" + target + " }";
                    string component = target.Contains("/") ? Box.Short(target.Split('/')[0], target.Split('/')[1]) : "";
                    if (!new[] { "home", "leanback", "activities" }.SelectMany(k => box.Components(k)).Contains(component))
                        return Out("Starting: " + intent + "\nError type 3\nError: Activity class {" + target + "} does not exist.", 1);
                    box.State["focus"] = component;
                    box.Save();
                    return Out("Starting: " + intent + (o.ContainsKey("-W") ? "\nStatus: ok\nLaunchState: WARM\nActivity: " + component + "\nTotalTime: 412\nWaitTime: 418\nComplete" : ""));
            }
            return Err("Unknown command: " + w.FirstOrDefault());
        }

        static int Content(string[] args)
        {
            string uri = "", method = "", arg = null;
            var extras = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--uri") uri = args[i + 1];
                else if (args[i] == "--method") method = args[i + 1];
                else if (args[i] == "--arg") arg = args[i + 1];
                else if (args[i] == "--extra") { string[] e = args[i + 1].Split(new[] { ':' }, 3); if (e.Length == 3) extras[e[0]] = e[2]; }
            }
            string authority = uri.StartsWith("content://") ? uri.Substring(10).Split('/')[0] : uri;
            Section home = box.Packages.FirstOrDefault(p => box.Enabled(p) && p.List("provider").Contains(authority));
            if (args.FirstOrDefault() != "call" || home == null || authority != Handover)
                return Err("Error while accessing provider:" + authority + "\njava.lang.IllegalArgumentException: Unknown authority " + authority);
            // The Home app's handover provider keeps its state in the app's own data folder.
            string file = box.Host("/data/user/0/" + Box.PackageName(home) + "/files/handover");
            var state = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1)) : new Dictionary<string, string>();
            var result = new List<string>();
            Section secure = box.Get("secure");
            string prefs = box.Host("/data/user/0/" + Box.PackageName(home) + "/shared_prefs/");
            switch (method)
            {
                case "prepare-rollback":
                    state["home"] = extras.ContainsKey("home") ? extras["home"] : ""; state["state"] = extras.ContainsKey("state") ? extras["state"] : ""; state["recovery"] = extras.ContainsKey("recovery") ? extras["recovery"] : "";
                    result.Add("prepared=true");
                    break;
                case "read-rollback":
                    if (state.ContainsKey("home")) result.AddRange(new[] { "home=" + state["home"], "state=" + state["state"], "recovery=" + state["recovery"], "replacementRecovery=1" });
                    break;
                case "prepare-replacement": result.Add("prepared=" + (state.ContainsKey("home") ? "true" : "false")); break;
                case "begin":
                    state["nonce"] = arg ?? "";
                    state["confirmed"] = extras.ContainsKey("autoKeep") && extras["autoKeep"] == "true" ? "true" : "false";
                    result.Add("state=running");
                    break;
                case "status": result.AddRange(new[] { "state=" + (state.ContainsKey("nonce") ? "running" : "idle"), "confirmed=" + (state.ContainsKey("confirmed") ? state["confirmed"] : "false"), "nonce=" + (state.ContainsKey("nonce") ? state["nonce"] : "") }); break;
                case "desktop-setup":
                case "desktop-status":
                    if (method == "desktop-setup") state["desktop"] = "ready";
                    bool ready = state.ContainsKey("desktop");
                    bool remote = secure["accessibility_enabled"] == "1" && (secure["enabled_accessibility_services"] ?? "").Split(':').Contains("info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService");
                    bool overlay = home.List("ops").Contains("SYSTEM_ALERT_WINDOW:allow");
                    result.AddRange(new[] { "state=" + (ready ? "ready" : "idle"), "service=" + (ready ? "true" : "false"), "remoteBound=" + (remote ? "true" : "false"), "watcher=" + (ready ? "true" : "false"), "nativeBlue=false", "activated=" + (ready ? "true" : "false"), "overlay=" + (overlay ? "true" : "false") });
                    break;
                case "restore-remotes": state.Remove("desktop"); result.Add("state=idle"); break;
                case "runtime-status":
                case "runtime-activate":
                    // The receipt is signed by the vendor, whose key is not here: nothing is ever entitled.
                    result.Add("entitlement=activation_required");
                    break;
                case "tox-screensaver-archive":
                    Directory.CreateDirectory(prefs);
                    File.WriteAllText(prefs + "home-dream-backup.xml", File.Exists(prefs + "home-dream.xml") ? File.ReadAllText(prefs + "home-dream.xml") : "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n<map />\n");
                    result.Add("dream=saved");
                    break;
                default: return Err("Error while accessing provider:" + authority + "\njava.lang.IllegalArgumentException: Unknown method " + method);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, state.Select(kv => kv.Key + "=" + kv.Value));
            return Out("Result: Bundle[{" + string.Join(", ", result) + "}]");
        }
    }
}
