using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceSetup {
  public sealed partial class AdbController {
    private async Task EnableAccessibilityAsync(DeviceProfile device, bool homeOnly, bool secureLookup) {
      string[] command;
      if (!secureLookup) {
        command = new string[1] { "settings" };
      } else {
        command = new string[3] { "settings", "--user", "0" };
      }
      await UpdateSecureSettingAsync(device, command, "enabled_accessibility_services", (string rawValue) => (!secureLookup) ? DeviceRules.ApplyComponentFilter(rawValue, homeOnly) : DeviceRules.AppendComponent(rawValue, "info.lanbera.home/info.lanbera.g2modifier.RemoteKeysService"));
      await UpdateSecureSettingAsync(device, command, "accessibility_enabled", EnabledValue);
    }

    private async Task UpdateSecureSettingAsync(DeviceProfile info, string[] baseArgs, string key, Func<string, string> normalize) {
      string[] fullArgs = baseArgs.Concat(new string[3] { "get", "secure", key }).ToArray();
      string value = (await RunAdbAsync(fullArgs)).Trim();
      string desiredValue = normalize(value);
      if (value == desiredValue) {
        return;
      }
      IOException ioError;
      try {
        await RunAdbAsync(baseArgs.Concat(new string[4]
        {
                          "put",
                          "secure",
                          key,
                          "'" + desiredValue.Replace("'", "'\\''") + "'"
        }).ToArray());
        return;
      } catch (IOException ex) when (ex.InnerException is ShellException) {
        ioError = ex;
      }
      info.RequireSameDevice(await GetDeviceAsync());
      string verificationValue = (await RunAdbAsync(fullArgs)).Trim();
      if (verificationValue == desiredValue) {
        return;
      }
      if (key == "enabled_accessibility_services" && normalize(verificationValue) == verificationValue && !desiredValue.Split(':').Except(verificationValue.Split(':')).Any()) {
        return;
      }
      throw ioError;
    }

    private async Task ReconnectAdbAsync(string serial) {
      serial = DeviceRules.ParseAdbEndpoint(serial);
      try {
        if ((await adb.RunAsync(3000, new string[1] { "get-state" })).Trim() == "device") {
          return;
        }
      } catch (IOException) {
      }
      Reconnecting = true;
      logger(Localizer.GetMessage("Reconnect.Hint"));
      logger(Localizer.GetMessage("Связь ADB потеряна. Переподключаю этот бокс для безопасного отката…"));
      AdbClient client = adb as AdbClient;
      bool wasConnected = client != null && client.ConnectedSerial != null;
      for (int i = 0; i < 8; i++) {
        if (!wasConnected) {
          try {
            await adb.RunAsync(3000, new string[2] { "disconnect", serial });
          } catch (IOException) {
          }
        }
        try {
          if (!wasConnected) {
            await adb.RunAsync(3000, new string[2] { "connect", serial });
          }
          string state = (await adb.RunAsync(3000, new string[1] { "get-state" })).Trim();
          if (state == "device") {
            logger(Localizer.GetMessage("Связь восстановлена. Проверяю бокс перед откатом…"));
            return;
          }
        } catch (IOException) {
        }
        if (i < 7) {
          await DelayAsync(2000);
        }
      }
      throw new IOException(Localizer.GetMessage("ADB остаётся недоступен. Проверьте IP, сеть и разрешение отладки на телевизоре."));
    }

    private async Task GrantPermissionAsync(string packageName, string permission) {
      await RunAdbAsync(new string[4] { "pm", "grant", packageName, permission });
      string output = await RunAdbAsync(new string[3] { "dumpsys", "package", packageName });
      if (!Regex.IsMatch(output, Regex.Escape(permission) + ": granted=true")) {
        throw new IOException(Localizer.GetMessage("Разрешение не выдано: ") + permission);
      }
    }

    private async Task AllowAppOpAsync(string packageName, string appOp) {
      await RunAdbAsync(new string[5] { "appops", "set", packageName, appOp, "allow" });
      string output = await RunAdbAsync(new string[4] { "appops", "get", packageName, appOp });
      if (!DeviceRules.IsPermissionAllowed(output, appOp)) {
        throw new IOException(Localizer.GetMessage("Android запретил ") + appOp + Localizer.GetMessage(" для ") + packageName);
      }
    }

    private async Task SetUsageAccessAsync(string access) {
      Match match = Regex.Match(access ?? "", "\\A(?:allow|default|ignore|deny|foreground)\\z");
      if (!match.Success) {
        throw new IOException(Localizer.GetMessage("W2.UsageAccess"));
      }
      await RunAdbAsync(new string[7] { "appops", "set", "--user", "0", "info.lanbera.home", "GET_USAGE_STATS", access });
      await RunAdbAsync(new string[2] { "appops", "write-settings" });
      if (await ReadUsageModeAsync() != access) {
        throw new IOException(Localizer.GetMessage("W2.UsageAccess"));
      }
    }

    private async Task<string> ReadUsageModeAsync() {
      string raw = (await RunAdbAsync(new string[6] { "appops", "get", "--user", "0", "info.lanbera.home", "GET_USAGE_STATS" })).Trim();
      Match match = Regex.Match(raw, "\\A(?:GET_USAGE_STATS:\\s*(allow|default|ignore|deny|foreground)(?:;[^\\r\\n]*)?|No operations\\.\\s+Default mode:\\s*(allow|default|ignore|deny|foreground))\\z");
      if (!match.Success) {
        throw new IOException(Localizer.GetMessage("W2.UsageAccess"));
      }
      return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
    }
  }
}
