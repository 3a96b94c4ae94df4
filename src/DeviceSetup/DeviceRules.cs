using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;

namespace DeviceSetup {
 public static class DeviceRules {
  public const string BuildFingerprint = "Google/p281/p281:11/RD2A.211001.002/eng.server.20230316.173149:userdebug/test-keys";
  public const string HomeActivityComponent = "info.lanbera.home/.MainActivity";
  public const string RemoteKeysServiceComponent = "info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService";
  public const string MoviePanelKeysServiceComponent = "info.lanbera.g2svision/info.lanbera.g2svision.MoviePanelKeysService";
  public const string SetupWraithPackage = "com.google.android.tungsten.setupwraith";

  public static bool MatchesKickpiDevice(string manufacturer, string model, string device, string product, int sdk) =>
   sdk == 34 && string.Equals(manufacturer, "KICKPI", StringComparison.OrdinalIgnoreCase) && model == "KP3" && device == "SEI900BKP" && product == "DPS";

  /// <summary>
  /// With the default sdk of 0, none of the checks that pin an SDK level can match, so only the
  /// RockTek models after the early exit can pass.
  /// </summary>
  public static bool IsSupportedBox(string manufacturer, string model, string device, string product, int variant, int sdk = 0) {
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Xiaomi", StringComparison.OrdinalIgnoreCase) && model == "MiTV-AYFR0" && device == "soul" && product == "soul") return true;
   if (variant == 0 && MatchesKickpiDevice(manufacturer, model, device, product, sdk)) return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Homatics", StringComparison.OrdinalIgnoreCase) && model == "Box R Lite 4K" && device == "SEI700BHM" && product == "YYZ") return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Kickpi", StringComparison.OrdinalIgnoreCase) && model == "KP1" && device == "SEI700BKP" && product == "YYZ") return true;
   // Unlike the other entries, the manufacturer here is compared case-sensitively.
   if (variant == 0 && sdk == 34 && manufacturer == "Google" && product == "ross" && ((model == "ross" && device == "ross") || (model == "X11" && (device == "ross" || device == "RTD1325_AOSP_BOX")))) return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "RockTek", StringComparison.OrdinalIgnoreCase) && model == "RT-G2" && device == "SEI804RT" && product == "YYJ") return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Xiaomi", StringComparison.OrdinalIgnoreCase) && model == "MiTV-AFMU0" && device == "twilight" && product == "twilight") return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Dcolor", StringComparison.OrdinalIgnoreCase) && model == "GD1 4K" && device == "GD1" && product == "YUL") return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Dcolor", StringComparison.OrdinalIgnoreCase) && model == "Dcolor GD2" && device == "GD2" && product == "YHT") return true;
   if (variant == 0 && sdk == 28 && string.Equals(manufacturer, "Xiaomi", StringComparison.OrdinalIgnoreCase) && model == "MIBOX4" && device == "oneday" && product == "oneday") return true;
   if (variant == 0 && sdk == 34 && string.Equals(manufacturer, "Xiaomi", StringComparison.OrdinalIgnoreCase) && model == "MiTV-AFKR0" && device == "jaws" && product == "jaws") return true;
   // Past this point only RockTek boxes with variant 0 can succeed, and these models are accepted
   // at any SDK level.
   if (!(string.Equals(manufacturer, "RockTek", StringComparison.OrdinalIgnoreCase) && variant == 0)) return false;
   if (device == "SEID04RT" && product == "HPH" && new[] { "RT-G2 Next", "RT-G2S", "RT-G2 S" }.Contains(model)) return true;
   if (device == "HPR312-RockTek" && product == "RMQ" && new[] { "UHD Google TV STB", "RT-GX1" }.Contains(model)) return true;
   return (device == "HPR317-RockTek" && product == "RMQ" && model == "UHD Streaming STB") || (device == "IMT_M801" && product == "TSA" && model == "TVDongle");
  }

  /// <summary>
  /// Converts malformed input into an empty answer and shortens class names
  /// that repeat the package.
  /// </summary>
  public static string NormalizeComponent(string component) {
   // Null is matched as "", which fails the pattern, so null also yields "".
   if (!Regex.IsMatch(component ?? "", @"^[A-Za-z][A-Za-z0-9_.]*/[A-Za-z0-9_.$]+$")) return "";
   string[] parts = component.Split('/');
   // Drops the package prefix but keeps its dot, so "a.b/a.b.C" becomes "a.b/.C". Class names that
   // don't start with the package stay unchanged.
   return parts[0] + "/" + (parts[1].StartsWith(parts[0] + ".", StringComparison.Ordinal) ? parts[1].Substring(parts[0].Length) : parts[1]);
  }

  /// <summary>
  /// Reject setup components, settings, fallback/resolver activities and impossible package names.
  /// </summary>
  public static bool IsRestorableComponent(string component) {
   // The package needs at least one dot, and the class may start with a dot (short form).
   if (!Regex.IsMatch(component ?? "", @"\A[A-Za-z][A-Za-z0-9_]*(?:\.[A-Za-z0-9_]+)+/\.?[A-Za-z][A-Za-z0-9_.]*\z")) return false;
   string packageName = component.Split('/')[0];
   // The "setupwizard" test is case-insensitive and covers the package as well as the class.
   return packageName != "info.lanbera.home" && packageName != "com.google.android.tungsten.setupwraith" && packageName != "com.android.settings" && packageName != "com.android.tv.settings" && component.IndexOf("setupwizard", StringComparison.OrdinalIgnoreCase) < 0 && !component.EndsWith("FallbackHome", StringComparison.OrdinalIgnoreCase) && !component.EndsWith("ResolverActivity", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Accept exactly the stock Google TV home components; unknown
  /// activities are rejected.
  /// </summary>
  public static bool IsLauncherActivity(string component) => component == "com.google.android.apps.tv.launcherx/.home.HomeActivity" || component == "com.google.android.tvlauncher/.MainActivity";

  /// <summary>Parse only the requested operation's mode.</summary>
  public static bool IsPermissionAllowed(string output, string operation) {
   // The operation is escaped, so it is matched literally, and it must open a line.
   Match m = Regex.Match(output ?? "", "(?m)^\\s*" + Regex.Escape(operation) + ":\\s*(\\w+)");
   // Without a line for the operation, only output made up entirely of the "No operations" notice
   // with an allow default counts.
   return m.Success ? m.Groups[1].Value == "allow" : Regex.IsMatch(output ?? "", @"\ANo operations\.\s+Default mode: allow\s*\z");
  }

  /// <summary>Accept only an unambiguous private IPv4 address and the Android debug ports.</summary>
  public static string ParseAdbEndpoint(string address) {
   string text = (address ?? "").Trim();
   string[] parts;
   IPAddress endpoint;
   // Because && binds tighter than ||, the port is only checked when one is given. The ToString
   // comparison rejects forms that TryParse accepts but that differ from dotted-quad text, such as
   // shortened or zero-padded octets.
   if ((parts = text.Split(':')).Length > 2 || parts.Length == 2 && parts[1] != "5555" && parts[1] != "1325" || !IPAddress.TryParse(parts[0], out endpoint) || endpoint.AddressFamily != AddressFamily.InterNetwork || endpoint.ToString() != parts[0]) throw new ArgumentException(Localizer.GetMessage("Укажите локальный IPv4 адрес бокса, например 192.168.1.100. Порт ADB — 5555, для X11 — 1325."));
   byte[] bytes = endpoint.GetAddressBytes();
   if (bytes[0] != 10 && (bytes[0] != 172 || bytes[1] < 16 || bytes[1] > 31) && (bytes[0] != 192 || bytes[1] != 168) || bytes[3] == 255) throw new ArgumentException(Localizer.GetMessage("Нужен адрес бокса в вашей локальной сети."));
   return endpoint + ":" + (parts.Length == 2 ? parts[1] : "5555");
  }

  /// <summary>Adds the home service, and the panel service unless only the home service is wanted.</summary>
  public static string ApplyComponentFilter(string services, bool homeOnly) {
   if (!homeOnly) return AppendComponent(AppendComponent(services, "info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService"), "info.lanbera.g2svision/info.lanbera.g2svision.MoviePanelKeysService");
   // Both the full and the short form of the panel service are removed before the home service is
   // appended.
   return AppendComponent(string.Join(":", (services ?? "").Split(':').Where(x => x != "info.lanbera.g2svision/info.lanbera.g2svision.MoviePanelKeysService" && x != "info.lanbera.g2svision/.MoviePanelKeysService")), "info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService");
  }

  /// <summary>
  /// Detect whether the home service, and the panel service unless only the home
  /// service is expected, are enabled, bound and not crashed, as opposed to just
  /// having their enabled flag set.
  /// </summary>
  public static bool IsRemoteKeysBound(string dump, bool homeOnly = false) {
   Match bound = Regex.Match(dump, @"Bound services:\s*\{([^}]*)\}", RegexOptions.Singleline);
   // If no "Binding services:" marker follows, the match fails and the method returns false.
   Match enabled = Regex.Match(dump, @"Enabled services:(.*?)Binding services:", RegexOptions.Singleline);
   // Without Singleline this reads only to the end of that line. If the section is absent, Value
   // is "", so nothing counts as crashed.
   Match crashed = Regex.Match(dump, @"Crashed services:(.*)");
   if (!bound.Success || !enabled.Success || !enabled.Value.Contains("info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService")) return false;
   bool panel = enabled.Value.Contains("info.lanbera.g2svision/info.lanbera.g2svision.MoviePanelKeysService") || enabled.Value.Contains("info.lanbera.g2svision/.MoviePanelKeysService");
   // In homeOnly mode the panel service must be absent; otherwise it must be present.
   if (homeOnly ? panel : !panel) return false;
   if (crashed.Value.Contains("info.lanbera.home") || crashed.Value.Contains("info.lanbera.g2svision")) return false;
   string boundList = bound.Groups[1].Value;
   bool panelBound = boundList.Contains("G2 AI VISION") || boundList.Contains("MoviePanelKeysService");
   return (boundList.Contains("LANBERA Home") || boundList.Contains("RemoteKeysService")) && (homeOnly ? !panelBound : panelBound);
  }

  /// <summary>Preserve existing services and append the given one; empty entries and duplicates are dropped. "null" is Settings' no-value sentinel.</summary>
  public static string AppendComponent(string services, string component) => string.Join(":", (services == "null" ? "" : services ?? "").Split(':').Concat(new[] { component }).Where(c => c.Length > 0).Distinct());
 }
}
