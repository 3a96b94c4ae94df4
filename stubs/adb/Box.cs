// Stand-in: one Android TV box, kept in the folder that LANBERA_TVBOX names (box.ini + fs/ as the box's root).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TvBox
{
    /// <summary>One [section] of box.ini: ordered key=value lines; '#' lines are kept as they are.</summary>
    sealed class Section
    {
        public string Name;
        public readonly List<string> Keys = new List<string>();
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string key]
        {
            get { string v; return values.TryGetValue(key, out v) ? v : null; }
            set
            {
                if (value == null) { Keys.Remove(key); values.Remove(key); return; }
                if (!values.ContainsKey(key)) Keys.Add(key);
                values[key] = value;
            }
        }

        public string[] List(string key) => (this[key] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        public void SetList(string key, IEnumerable<string> items) => this[key] = string.Join(",", items.Distinct());
        public int Int(string key) { int v; return int.TryParse(this[key], out v) ? v : 0; }
    }

    sealed class Box
    {
        public readonly string Dir, Root;
        public readonly List<Section> Sections = new List<Section>();
        static readonly Random random = new Random();

        Box(string dir)
        {
            Dir = Path.GetFullPath(dir).TrimEnd('/');
            Root = Dir + "/fs";
            Section s = Get("");
            foreach (string raw in File.ReadAllLines(Dir + "/box.ini"))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) s = Get(line.Substring(1, line.Length - 2));
                else if (line.StartsWith("#") || line.Length == 0) s[raw] = "";
                else { int i = line.IndexOf('='); if (i > 0) s[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
            }
        }

        /// <summary>The box named by LANBERA_TVBOX, or null when none is plugged in.</summary>
        public static Box Open()
        {
            string dir = Environment.GetEnvironmentVariable("LANBERA_TVBOX");
            return string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, "box.ini")) ? null : new Box(dir);
        }

        public Section Get(string name)
        {
            Section s = Sections.FirstOrDefault(x => x.Name == name);
            if (s == null) Sections.Add(s = new Section { Name = name });
            return s;
        }

        public Section Adb => Get("adb");
        public Section State => Get("box");
        public Section Props => Get("props");

        public void Save()
        {
            var text = new StringBuilder();
            foreach (Section s in Sections.Where(x => x.Name == "" || x.Keys.Count > 0))
            {
                if (s.Name != "") text.Append('[').Append(s.Name).Append("]\n");
                foreach (string k in s.Keys) text.Append(k.StartsWith("#") || k.Trim().Length == 0 ? k : k + "=" + s[k]).Append('\n');
            }
            File.WriteAllText(Dir + "/box.ini.new", text.ToString());
            File.Copy(Dir + "/box.ini.new", Dir + "/box.ini", true);
            File.Delete(Dir + "/box.ini.new");
        }

        // Android paths are files under fs/.
        static readonly Regex androidPath = new Regex(@"(?<![^\s'""=:;|&(<>`])/(?=(?:data|system|system_ext|vendor|product|odm|sys|proc|sdcard|storage|mnt|cache|apex|metadata)(?:/|(?![\w.-])))");
        public string ToHost(string text) => androidPath.Replace(text, Root + "/");
        public string ToAndroid(string text) => text.Replace(Root + "/", "/").Replace(Root, "/");
        public string Host(string path) => Root + "/" + path.TrimStart('/');

        // Packages: one [package NAME] section each.
        public IEnumerable<Section> Packages => Sections.Where(s => s.Name.StartsWith("package ")).ToList();
        public Section Package(string name) => Sections.FirstOrDefault(s => s.Name == "package " + name);
        public static string PackageName(Section p) => p.Name.Substring(8);
        public bool Installed(Section p) => p != null && p["installed"] != "0";
        public bool Enabled(Section p) => Installed(p) && p.Int("enabled") < 2;

        public static string FullClass(string pkg, string cls) => cls.StartsWith(".") ? pkg + cls : cls;
        public static string Short(string pkg, string cls)
        {
            string full = FullClass(pkg, cls);
            return pkg + "/" + (full.StartsWith(pkg + ".") ? full.Substring(pkg.Length) : full);
        }

        /// <summary>Components of a kind (home, leanback, activities, services) as pkg/.Cls; disabled ones only when asked.</summary>
        public IEnumerable<string> Components(string kind, bool withDisabled = false)
        {
            foreach (Section p in Packages.Where(x => withDisabled ? Installed(x) : Enabled(x)))
                foreach (string cls in p.List(kind))
                    if (withDisabled || !p.List("disabled").Contains(FullClass(PackageName(p), cls)))
                        yield return Short(PackageName(p), cls);
        }

        /// <summary>The activity that answers HOME: the preferred one, the only one, or the chooser.</summary>
        public string ResolveHome(string package = null, bool withDisabled = false)
        {
            string[] homes = Components("home", withDisabled).Where(c => package == null || c.StartsWith(package + "/")).ToArray();
            string preferred = State["home"];
            if (homes.Contains(preferred)) return preferred;
            if (homes.Length == 1) return homes[0];
            return homes.Length == 0 ? null : "android/com.android.internal.app.ResolverActivity";
        }

        /// <summary>The focused activity: the last one started while it can still run, else HOME.</summary>
        public string Focus()
        {
            string f = State["focus"] ?? "";
            string pkg = f.Split('/')[0];
            bool runs = pkg == "android" || Components("home").Concat(Components("activities")).Concat(Components("leanback")).Contains(f);
            return runs ? f : ResolveHome() ?? "";
        }

        public int NewUid() => Math.Max(10099, Packages.Select(p => p.Int("uid")).DefaultIfEmpty(0).Max()) + 1;

        /// <summary>The app that owns a path in its data folder, by uid; 0 (root) elsewhere.</summary>
        public int Owner(string android)
        {
            Match m = Regex.Match(android, @"\A/data/(?:user/0|data)/([^/]+)");
            Section p = m.Success ? Package(m.Groups[1].Value) : null;
            return p == null ? 0 : p.Int("uid");
        }

        // Blank APKs: a zip with package.txt (the stand-in's manifest) and an APK Signature Scheme v2 block.
        public static Dictionary<string, string> ReadManifest(string apk)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(apk))
                using (var reader = new StreamReader(zip.GetEntry("package.txt").Open()))
                    return reader.ReadToEnd().Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            }
            catch (Exception) { return null; }
        }

        /// <summary>SHA-256 of the first v2 signer's certificate, or null.</summary>
        public static string ReadSigner(string apk)
        {
            byte[] d = File.ReadAllBytes(apk);
            for (int e = d.Length - 22; e >= 0; e--)
            {
                if (BitConverter.ToUInt32(d, e) != 0x06054b50) continue;
                int cd = (int)BitConverter.ToUInt32(d, e + 16);
                if (cd < 32 || cd > d.Length || Encoding.ASCII.GetString(d, cd - 16, 16) != "APK Sig Block 42") return null;
                int pos = cd - (int)BitConverter.ToUInt64(d, cd - 24) - 8 + 8;
                while (pos < cd - 24)
                {
                    int len = (int)BitConverter.ToUInt64(d, pos);
                    if (BitConverter.ToUInt32(d, pos + 8) == 0x7109871a)
                    {
                        int p = pos + 12 + 16; // past the lengths of signers, signer, signed data, digests
                        p += (int)BitConverter.ToUInt32(d, p - 4) + 8; // past digests and the lengths of certificates, first certificate
                        int n = (int)BitConverter.ToUInt32(d, p - 4);
                        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(d, p, n)).Replace("-", "");
                    }
                    pos += 8 + len;
                }
                return null;
            }
            return null;
        }

        static string RandomName() { var b = new byte[12]; lock (random) random.NextBytes(b); return Convert.ToBase64String(b).Replace('/', '_').Replace('+', '-'); }

        /// <summary>adb install / install-multiple: what PackageManager does with the APK set.</summary>
        public string Install(string[] apks, bool downgrade)
        {
            if (apks.Length == 0 || apks.Any(a => !File.Exists(a))) return "Failure [INSTALL_FAILED_INVALID_URI]";
            string baseApk = apks.FirstOrDefault(a => ReadManifest(a) != null);
            if (baseApk == null) return "Failure [INSTALL_PARSE_FAILED_NOT_APK]";
            Dictionary<string, string> m = ReadManifest(baseApk);
            string name = m["package"], signer = ReadSigner(baseApk);
            if (signer == null) return "Failure [INSTALL_PARSE_FAILED_NO_CERTIFICATES]";
            Section p = Package(name);
            long version = long.Parse(m["versionCode"]);
            if (p != null && p["signer"] != null && p["signer"] != signer)
                return "Failure [INSTALL_FAILED_UPDATE_INCOMPATIBLE: Existing package " + name + " signatures do not match newer version; ignoring!]";
            if (p != null && Installed(p) && version < long.Parse(p["versionCode"]) && !downgrade)
                return "Failure [INSTALL_FAILED_VERSION_DOWNGRADE]";
            string dir = "/data/app/~~" + RandomName() + "/" + name + "-" + RandomName();
            Directory.CreateDirectory(Host(dir));
            var splits = new List<string>();
            foreach (string apk in apks)
            {
                string target = dir + "/" + (apk == baseApk ? "base.apk" : Path.GetFileName(apk));
                File.Copy(apk, Host(target));
                if (apk != baseApk) splits.Add(target);
            }
            if (p == null) { p = Get("package " + name); p["uid"] = NewUid().ToString(); p["enabled"] = "0"; }
            else RemoveCode(p);
            foreach (string key in new[] { "label", "home", "leanback", "activities", "services", "permissions", "provider" }) p[key] = m.ContainsKey(key) ? m[key] : null;
            p["path"] = dir + "/base.apk";
            p["splits"] = splits.Count > 0 ? string.Join(",", splits) : null;
            p["versionCode"] = version.ToString();
            p["signer"] = signer;
            p["installed"] = "1";
            Directory.CreateDirectory(Host("/data/user/0/" + name));
            Save();
            return "Success";
        }

        /// <summary>Deletes the package's /data/app code folder, if it has one.</summary>
        public void RemoveCode(Section p)
        {
            string path = p["path"] ?? "";
            if (path.StartsWith("/data/app/") && path != p["system"])
            {
                string top = Host(string.Join("/", path.Split('/').Take(4)));
                if (Directory.Exists(top)) Directory.Delete(top, true);
            }
        }

        /// <summary>A reboot: Magisk applies module changes, the system partition is scanned, a new boot begins.</summary>
        public void Boot()
        {
            string modules = Host("/data/adb/modules"), updates = Host("/data/adb/modules_update");
            if (State.Int("magisk") > 0)
            {
                if (Directory.Exists(updates))
                    foreach (string u in Directory.GetDirectories(updates))
                    {
                        string target = Path.Combine(modules, Path.GetFileName(u));
                        if (Directory.Exists(target)) Directory.Delete(target, true);
                        Directory.CreateDirectory(modules);
                        Directory.Move(u, target);
                        File.Delete(Path.Combine(target, "update"));
                    }
                if (Directory.Exists(modules))
                    foreach (string m in Directory.GetDirectories(modules).Where(m => File.Exists(m + "/remove"))) Directory.Delete(m, true);
            }
            // Magic mount: module files appear under /system while their module is enabled.
            foreach (string f in State.List("overlay")) if (File.Exists(Host(f))) File.Delete(Host(f));
            var overlay = new List<string>();
            if (State.Int("magisk") > 0 && Directory.Exists(modules))
                foreach (string m in Directory.GetDirectories(modules).Where(m => !File.Exists(m + "/disable") && !File.Exists(m + "/skip_mount") && Directory.Exists(m + "/system")))
                    foreach (string f in Directory.GetFiles(m + "/system", "*", SearchOption.AllDirectories))
                    {
                        string android = "/system" + f.Substring(m.Length + 7);
                        Directory.CreateDirectory(Path.GetDirectoryName(Host(android)));
                        File.Copy(f, Host(android), true);
                        overlay.Add(android);
                    }
            State.SetList("overlay", overlay);
            // Package scan: system APKs that are gone drop out, new ones come in.
            foreach (Section p in Packages.Where(x => x["system"] != null && !File.Exists(Host(x["system"]))))
            {
                if ((p["path"] ?? "").StartsWith("/data/app/")) { p["system"] = null; continue; }
                string data = Host("/data/user/0/" + PackageName(p));
                if (Directory.Exists(data)) Directory.Delete(data, true);
                Sections.Remove(p);
            }
            foreach (string part in new[] { "/system/app", "/system/priv-app" })
                if (Directory.Exists(Host(part)))
                    foreach (string apk in Directory.GetFiles(Host(part), "*.apk", SearchOption.AllDirectories))
                    {
                        string android = ToAndroid(apk);
                        Dictionary<string, string> m = ReadManifest(apk);
                        if (m == null || Packages.Any(x => x["system"] == android)) continue;
                        Section p = Package(m["package"]);
                        if (p == null) { p = Get("package " + m["package"]); p["uid"] = NewUid().ToString(); p["enabled"] = "0"; p["installed"] = "1"; }
                        if (p["path"] == null || !p["path"].StartsWith("/data/app/"))
                        {
                            foreach (string key in new[] { "label", "home", "leanback", "activities", "services", "permissions", "provider" }) p[key] = m.ContainsKey(key) ? m[key] : null;
                            p["path"] = android;
                            p["versionCode"] = m["versionCode"];
                        }
                        p["system"] = android;
                        p["signer"] = ReadSigner(apk);
                        Directory.CreateDirectory(Host("/data/user/0/" + m["package"]));
                    }
            string bootId = Host("/proc/sys/kernel/random/boot_id");
            Directory.CreateDirectory(Path.GetDirectoryName(bootId));
            File.WriteAllText(bootId, Guid.NewGuid() + "\n");
            Props["sys.boot_completed"] = "1";
            State["awake"] = "1";
            State["focus"] = null;
            Adb["connected"] = null;
            Adb["usb_id"] = Adb["transport"] = (Adb.Int("transport") + 1).ToString();
            Save();
        }
    }
}
