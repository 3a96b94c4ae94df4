using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DeviceSetup;

namespace DeviceAuth
{
    public sealed class DeviceActivator : IOperationRunner
    {
        private const string Address = "(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}";
        private readonly IStringProcessor _processor;
        private readonly Func<Task<string>> _phonePrompt;
        private readonly Func<bool, Task<string>> _codePrompt;
        private readonly bool _forcePurchase;
        private readonly bool _forcePhone;
        private string _verifiedMac;

        public DeviceActivator(IStringProcessor processor, Func<Task<string>> phonePrompt, Func<bool, Task<string>> codePrompt = null, bool forcePurchase = false, bool forcePhone = false)
        {
            this._processor = processor;
            this._phonePrompt = phonePrompt;
            this._codePrompt = codePrompt;
            this._forcePurchase = forcePurchase;
            this._forcePhone = forcePhone;
        }

        public static string NormalizeMac(string value)
        {
            string text = (value ?? "").Trim().Replace(":", "").Replace("-", "").ToUpperInvariant();
            // Input is stripped of ":" and "-" and upper-cased, so "aa-bb-cc-dd-ee-ff" becomes
            // "AABBCCDDEEFF". The result must be 12 hex digits, must not be one of the three
            // listed constants, and must not have the multicast bit (0x01 of the first octet) set.
            // For example, "01..." is rejected.
            if (!Regex.IsMatch(text, "\\A[0-9A-F]{12}\\z") || text == "000000000000" || text == "FFFFFFFFFFFF" || text == "020000000000" || (Convert.ToInt32(text.Substring(0, 2), 16) & 1) != 0)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            return text;
        }

        public static string NormalizePhone(string value)
        {
            // Only digits, "+", "(", ")", space and "-" are allowed, up to 40 characters. Null is
            // rejected, not treated as empty.
            if (value == null || value.Length > 40 || Regex.IsMatch(value, "[^0-9+() \\-]"))
            {
                throw new IOException(Localizer.GetMessage("Purchase.PhoneInvalid"));
            }
            string text = Regex.Replace(value, "[^0-9]", "");
            // A 12-digit number starting with "38" loses that prefix. For example, "+38 (050)
            // 123-45-67" gives "380501234567", then "0501234567". The result must then be exactly
            // 10 digits starting with 0.
            if (text.Length == 12 && text.StartsWith("38"))
            {
                text = text.Substring(2);
            }
            if (!Regex.IsMatch(text, "\\A0[0-9]{9}\\z"))
            {
                throw new IOException(Localizer.GetMessage("Purchase.PhoneInvalid"));
            }
            return text;
        }

        private static async Task<string> ReadEth0AttributeAsync(IRemoteCall shell, string attribute)
        {
            try
            {
                string result = await shell.RunAsync(10000, new[]
                {
                    "shell",
                    "cat",
                    "/sys/class/net/eth0/" + attribute
                });
                return result.Trim();
            }
            catch (IOException ex)
            {
                // Only a permission-denied message turns into null. Every other failure propagates
                // to the caller.
                if (ex.Message.IndexOf("Permission denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return null;
                }
                throw;
            }
        }

        internal static async Task<string> ResolveDeviceMac(IRemoteCall shell)
        {
            string productName = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.name"
            })).Trim();
            // ResolveDcolorMacAsync throws when the device profile does not match. It returns null
            // only when eth0 exists, and then the generic eth0 checks below run.
            if (productName == "GD1")
            {
                string gd1Mac = await ResolveDcolorMacAsync(shell);
                if (gd1Mac != null)
                {
                    return gd1Mac;
                }
            }
            if (productName == "IMT_M801")
            {
                return await ResolveRockTekMacAsync(shell);
            }
            if (productName == "jaws" || productName == "twilight" || productName == "soul")
            {
                return await ResolveMiTvMacAsync(shell, productName);
            }
            if (productName == "oneday")
            {
                return await ResolveMiBoxMacAsync(shell);
            }
            string eth0Path = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "readlink",
                "/sys/class/net/eth0"
            })).Trim();
            // The readlink target must be a platform device path ending in net/eth0, must not
            // contain "usb" anywhere, and must have no "." segment. The segment character class
            // allows dots, so the regex alone would let such segments through.
            if (!Regex.IsMatch(eth0Path, "\\A(?:\\.\\./\\.\\./devices/platform/|/sys/devices/platform/)(?:[A-Za-z0-9_@:.\\-]+/)+net/eth0\\z") || eth0Path.IndexOf("usb", StringComparison.OrdinalIgnoreCase) >= 0 || Array.Exists(eth0Path.Split(new char[] { '/' }), part => part == "."))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string relativePath = eth0Path.StartsWith("../../", StringComparison.Ordinal) ? eth0Path.Substring(6) : eth0Path;
            // Once the one leading "../../" is removed, no ".." segment may remain. This keeps the
            // link from climbing out of devices/platform.
            if (Array.Exists(relativePath.Split(new char[] { '/' }), part => part == ".."))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string eth0Mac = await ReadEth0AttributeAsync(shell, "address");
            string addrAssignType = await ReadEth0AttributeAsync(shell, "addr_assign_type");
            // In sysfs, addr_assign_type 0 marks a permanent hardware address. Any other readable
            // value is rejected. Null means the read was denied, so the dumpsys check below
            // decides instead.
            if (addrAssignType != null && addrAssignType != "0")
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            // The sysfs address is returned directly only when both attributes were readable. If
            // either was denied, the address is cross-checked against dumpsys ethernet.
            if (eth0Mac != null && addrAssignType != null)
            {
                return NormalizeMac(eth0Mac);
            }
            string ethernetDump = await shell.RunAsync(10000, new[]
            {
                "shell",
                "dumpsys",
                "ethernet"
            });
            MatchCollection ethernetMatches = Regex.Matches(ethernetDump, "(?m)^\\s*eth0:\\s*EthernetNetworkFactory\\$NetworkInterfaceState\\{\\s*iface:\\s*eth0\\s*,[^\\r\\n}]*?\\bhwAddress:\\s*([0-9a-fA-F:]{17})(?=\\s*[,}])");
            // This fallback applies to one exact KM6 build, and only when the usual dumpsys format
            // found nothing. It parses that build's own line format, and the MAC found there must
            // equal ro.boot.mac. The same match is then reused by the checks below.
            if (ethernetMatches.Count == 0 && productName == "KM6" && eth0Path == "../../devices/platform/fdc00000.ethernet/net/eth0")
            {
                string fingerprint = await shell.RunAsync(10000, new[]
                {
                    "shell",
                    "getprop",
                    "ro.build.fingerprint"
                });
                if (fingerprint.Trim() == "MECOOL/KM6/KM6:10/QTT2.200903.001/V4.20201026:user/release-keys")
                {
                    ethernetMatches = Regex.Matches(ethernetDump, "(?m)^[ \\t]*eth0:NetworkInterfaceState\\{[ \\t]*refCount: \\d+, iface: eth0, up: (?:true|false), hwAddress: ([0-9a-fA-F:]{17}),");
                    if (ethernetMatches.Count != 1)
                    {
                        throw new IOException(Localizer.GetMessage("Purchase.MacError"));
                    }
                    string dumpMac = NormalizeMac(ethernetMatches[0].Groups[1].Value);
                    string bootMac = await shell.RunAsync(10000, new[]
                    {
                        "shell",
                        "getprop",
                        "ro.boot.mac"
                    });
                    if (dumpMac != NormalizeMac(bootMac))
                    {
                        throw new IOException(Localizer.GetMessage("Purchase.MacError"));
                    }
                }
            }
            if (ethernetMatches.Count != 1)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string resolvedMac = NormalizeMac(ethernetMatches[0].Groups[1].Value);
            // The locally administered bit (0x02 in the first octet) is rejected. The dumpsys MAC
            // must also equal the sysfs address whenever that address could be read.
            if ((Convert.ToInt32(resolvedMac.Substring(0, 2), 16) & 2) != 0 || (eth0Mac != null && NormalizeMac(eth0Mac) != resolvedMac))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            return resolvedMac;
        }

        private static async Task<string> ResolveDcolorMacAsync(IRemoteCall shell)
        {
            string brand = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.brand"
            })).Trim();
            string model = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.model"
            })).Trim();
            string device = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.device"
            })).Trim();
            string sdk = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.build.version.sdk"
            })).Trim();
            if (!string.Equals(brand, "Dcolor", StringComparison.OrdinalIgnoreCase) || model != "GD1 4K" || device != "YUL" || sdk != "34")
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string eth0State = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "if [ -d /sys/class/net/eth0 ]; then echo present; else echo absent; fi"
            })).Trim();
            // Output other than "present" or "absent", such as shell error text, is rejected
            // rather than treated as absent.
            if (eth0State == "present")
            {
                return null;
            }
            if (eth0State != "absent")
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wlanPath = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "readlink",
                "/sys/class/net/wlan0"
            })).Trim();
            // Both accepted forms name the same target. "/sys/" plus the path without its leading
            // "../../" gives the absolute form, for example "/sys/devices/platform/...".
            if (wlanPath != "../../devices/platform/soc/fe088000.sdio/mmc_host/mmc2/mmc2:0001/mmc2:0001:1/net/wlan0" && wlanPath != "/sys/" + "../../devices/platform/soc/fe088000.sdio/mmc_host/mmc2/mmc2:0001/mmc2:0001:1/net/wlan0".Substring(6))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wifiDump = await shell.RunAsync(15000, new[]
            {
                "shell",
                "dumpsys",
                "wifi"
            });
            MatchCollection wifiMatches = Regex.Matches(wifiDump, "(?m)^[ \\t]*wifi_sta_factory_mac_address=([^\\r\\n]*)\\r?$");
            // The factory MAC line must appear exactly once and be colon-separated.
            if (wifiMatches.Count != 1 || !Regex.IsMatch(wifiMatches[0].Groups[1].Value, "\\A(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}\\z"))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string resolvedMac = NormalizeMac(wifiMatches[0].Groups[1].Value);
            if ((Convert.ToInt32(resolvedMac.Substring(0, 2), 16) & 2) != 0)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            return resolvedMac;
        }

        private static IOException MiBoxError(string stage)
        {
            return new IOException(Localizer.GetMessage("Purchase.MiBoxWifi") + " [mibox9_" + stage + "]");
        }

        /// <summary>
        /// IOException and TimeoutException become MiBoxError tagged with the stage, for example
        /// "[mibox9_wifi]". Other exceptions pass through unchanged.
        /// </summary>
        private static async Task<string> RunMiBoxStepAsync(IRemoteCall shell, string stage, int timeoutMs, params string[] args)
        {
            try
            {
                return await shell.RunAsync(timeoutMs, args);
            }
            catch (IOException)
            {
                throw MiBoxError(stage);
            }
            catch (TimeoutException)
            {
                throw MiBoxError(stage);
            }
        }

        private static bool IsSdioWifiPath(string path)
        {
            if (path == "../../devices/virtual/net/wlan0" || path == "/sys/devices/virtual/net/wlan0")
            {
                return true;
            }
            // The path is capped at 512 characters and at 1 to 16 segments of up to 80 characters
            // each. This keeps the regex and the segment scan bounded.
            if (path.Length > 512 || !Regex.IsMatch(path, "\\A(?:\\.\\./\\.\\./|/sys/)devices/platform/(?:[A-Za-z0-9_@:.-]{1,80}/){1,16}net/wlan0\\z"))
            {
                return false;
            }
            // "../../" (6 characters) or "/sys/" (5 characters) is removed before splitting, so no
            // empty leading segment appears.
            string[] array = ((path.StartsWith("../../", StringComparison.Ordinal) ? path.Substring(6) : path.Substring(5)).Split(new char[]
            {
                '/'
            }));
            bool flag = false;
            foreach (string text in array)
            {
                // Any segment that looks like a USB, host-controller, PCI or Type-C node, or a USB
                // port name such as "1-1" or "1-1.2:1.0", rejects the path. A dot segment rejects
                // it too.
                if (text == "." || text == ".." || Regex.IsMatch(text, "usb|[xeo]hci|dwc|pci|thunderbolt|typec|\\A[0-9]+-[0-9]+(?:[.:][0-9]+)*\\z", RegexOptions.IgnoreCase))
                {
                    return false;
                }
                // At least one segment must look like an SDIO or Wi-Fi node, otherwise the path is
                // rejected.
                if (Regex.IsMatch(text, "sdio|mmc_host|sd_emmc|wi[-_]?fi|wireless|bcmdhd|(?:^|[.@_-])dhd(?:$|[.@_-])", RegexOptions.IgnoreCase))
                {
                    flag = true;
                }
            }
            return flag;
        }

        private static string NormalizeStrictMac(string value, string stage)
        {
            // The colon-separated form is required here. Dash or bare forms that NormalizeMac
            // would accept are rejected, and NormalizeMac's error is re-tagged with the stage.
            if (!Regex.IsMatch(value, "\\A(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}\\z"))
            {
                throw MiBoxError(stage);
            }
            string text;
            try
            {
                text = NormalizeMac(value);
            }
            catch (IOException)
            {
                throw MiBoxError(stage);
            }
            if ((Convert.ToInt32(text.Substring(0, 2), 16) & 2) != 0)
            {
                throw MiBoxError(stage);
            }
            return text;
        }

        private static async Task<string> ResolveMiBoxMacAsync(IRemoteCall shell)
        {
            string brand = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.brand"
            })).Trim();
            string model = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.model"
            })).Trim();
            string device = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.device"
            })).Trim();
            string sdk = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.build.version.sdk"
            })).Trim();
            if (!string.Equals(brand, "Xiaomi", StringComparison.OrdinalIgnoreCase) || model != "MIBOX4" || device != "oneday" || sdk != "28")
            {
                throw MiBoxError("profile");
            }
            // Any IOException leaves topology null, and that is reported as a topology error
            // below. RunMiBoxStepAsync reports timeouts as IOException, so they land here as well.
            string topology = null;
            try
            {
                string result = await RunMiBoxStepAsync(shell, "topology", 10000, new[]
                {
                    "shell",
                    "readlink",
                    "/sys/class/net/wlan0"
                });
                topology = result.TrimEnd(new char[]
                {
                    '\r',
                    '\n'
                });
            }
            catch (IOException)
            {
            }
            try
            {
                await shell.RunAsync(3000, new[]
                {
                    "shell",
                    "readlink",
                    "-f",
                    "/sys/class/net/wlan0"
                });
            }
            catch (IOException)
            {
            }
            catch (TimeoutException)
            {
            }
            if (topology == null)
            {
                throw MiBoxError("topology");
            }
            // isSdio is true whenever the wlan0 link is not the exact known path. Such links must
            // then pass IsSdioWifiPath, the firmware pin and the sysfs permanent-address checks.
            // The exact path skips all three.
            bool isSdio = topology != "../../devices/platform/d0070000.sdio/mmc_host/sdio/sdio:0001/sdio:0001:2/net/wlan0" && topology != "/sys/" + "../../devices/platform/d0070000.sdio/mmc_host/sdio/sdio:0001/sdio:0001:2/net/wlan0".Substring(6);
            if (isSdio)
            {
                if (!IsSdioWifiPath(topology))
                {
                    throw MiBoxError("topology");
                }
                string firmware = (await RunMiBoxStepAsync(shell, "firmware", 10000, new[]
                {
                    "shell",
                    "getprop",
                    "ro.build.fingerprint"
                })).TrimEnd(new char[]
                {
                    '\r',
                    '\n'
                });
                if (firmware != "Xiaomi/oneday/oneday:9/PI/3933:user/release-keys")
                {
                    throw MiBoxError("firmware");
                }
            }
            string bootWifiMacText = (await RunMiBoxStepAsync(shell, "boot", 10000, new[]
            {
                "shell",
                "getprop",
                "ro.boot.wifimac"
            })).TrimEnd(new char[]
            {
                '\r',
                '\n'
            });
            string resolvedMac = NormalizeStrictMac(bootWifiMacText, "boot");
            string wifiDump = await RunMiBoxStepAsync(shell, "wifi", 15000, new[]
            {
                "shell",
                "dumpsys",
                "wifi"
            });
            MatchCollection wifiInfoMatches = Regex.Matches(wifiDump, "(?m)^mWifiInfo(?=[ \\t:]|\\r?$)[^\\r\\n]*");
            MatchCollection macRandomMatches = Regex.Matches(wifiDump, "(?m)^mWifiLogProto\\.isMacRandomizationOn=([^\\r\\n]*)");
            // dumpsys wifi must contain exactly one mWifiInfo line and exactly one randomization
            // flag, and the flag must read exactly "false".
            if (wifiInfoMatches.Count != 1 || macRandomMatches.Count != 1 || macRandomMatches[0].Groups[1].Value != "false")
            {
                throw MiBoxError("wifi");
            }
            Match macMatch = Regex.Match(wifiInfoMatches[0].Value, "\\bMAC: ((?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2})(?=,)");
            // That line must hold exactly one "MAC:" field, and its value must match the address
            // from ro.boot.wifimac.
            if (!macMatch.Success || Regex.Matches(wifiInfoMatches[0].Value, "\\bMAC:").Count != 1 || NormalizeStrictMac(macMatch.Groups[1].Value, "wifi") != resolvedMac)
            {
                throw MiBoxError("wifi");
            }
            if (isSdio)
            {
                string addrAssignType = (await RunMiBoxStepAsync(shell, "permanent", 10000, new[]
                {
                    "shell",
                    "cat",
                    "/sys/class/net/wlan0/addr_assign_type"
                })).TrimEnd(new char[]
                {
                    '\r',
                    '\n'
                });
                if (addrAssignType != "0")
                {
                    throw MiBoxError("permanent");
                }
                string addressText = (await RunMiBoxStepAsync(shell, "address", 10000, new[]
                {
                    "shell",
                    "cat",
                    "/sys/class/net/wlan0/address"
                })).TrimEnd(new char[]
                {
                    '\r',
                    '\n'
                });
                if (NormalizeStrictMac(addressText, "address") != resolvedMac)
                {
                    throw MiBoxError("address");
                }
            }
            return resolvedMac;
        }

        private static async Task<string> ResolveMiTvMacAsync(IRemoteCall shell, string variant)
        {
            string brand = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.brand"
            })).Trim();
            string model = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.model"
            })).Trim();
            string device = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.device"
            })).Trim();
            // jaws is the fallback branch of both the model and the expected-path choice. Any
            // other variant value would be checked against jaws's values.
            if (!string.Equals(brand, "Xiaomi", StringComparison.OrdinalIgnoreCase) || model != (variant == "soul" ? "MiTV-AYFR0" : variant == "twilight" ? "MiTV-AFMU0" : "MiTV-AFKR0") || device != variant)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string sdk = await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.build.version.sdk"
            });
            if (sdk.Trim() != "34")
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wlanLink = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "readlink",
                "/sys/class/net/wlan0"
            })).Trim();
            string expectedPath = variant == "soul" ? "../../devices/platform/soc/fde00000.crg/xhci-hcd-meson.0.auto/usb1/1-1/net/wlan0" : variant == "twilight" ? "../../devices/platform/soc/fe340000.crg/xhci-hcd-meson.0.auto/usb1/1-1/net/wlan0" : "../../devices/platform/soc/fde00000.dwc3/xhci-hcd-meson.0.auto/usb1/1-1/net/wlan0";
            if (wlanLink != expectedPath && wlanLink != "/sys/" + expectedPath.Substring(6))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wifiDump = await shell.RunAsync(15000, new[]
            {
                "shell",
                "dumpsys",
                "wifi"
            });
            MatchCollection wifiMatches = Regex.Matches(wifiDump, "(?m)^[ \\t]*wifi_sta_factory_mac_address=([^\\r\\n]*)\\r?$");
            if (wifiMatches.Count != 1)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            if (!Regex.IsMatch(wifiMatches[0].Groups[1].Value, "\\A(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}\\z"))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string resolvedMac = NormalizeMac(wifiMatches[0].Groups[1].Value);
            if ((Convert.ToInt32(resolvedMac.Substring(0, 2), 16) & 2) != 0)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            return resolvedMac;
        }

        private static async Task<string> ResolveRockTekMacAsync(IRemoteCall shell)
        {
            string brand = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.brand"
            })).Trim();
            string model = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.model"
            })).Trim();
            string device = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "getprop",
                "ro.product.device"
            })).Trim();
            if (!string.Equals(brand, "RockTek", StringComparison.OrdinalIgnoreCase) || model != "TVDongle" || device != "TSA")
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wlanLink = (await shell.RunAsync(10000, new[]
            {
                "shell",
                "readlink",
                "/sys/class/net/wlan0"
            })).Trim();
            if (wlanLink != "../../devices/platform/soc@0/98000000.rbus/98010c00.sdio/mmc_host/mmc1/mmc1:0001/mmc1:0001:1/net/wlan0" && wlanLink != "/sys/" + "../../devices/platform/soc@0/98000000.rbus/98010c00.sdio/mmc_host/mmc1/mmc1:0001/mmc1:0001:1/net/wlan0".Substring(6))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string wifiDump = await shell.RunAsync(15000, new[]
            {
                "shell",
                "dumpsys",
                "wifi"
            });
            MatchCollection wifiMatches = Regex.Matches(wifiDump, "(?m)^[ \\t]*wifi_sta_factory_mac_address=([^\\r\\n]*)\\r?$");
            if (wifiMatches.Count != 1)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            if (!Regex.IsMatch(wifiMatches[0].Groups[1].Value, "\\A(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}\\z"))
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string resolvedMac = NormalizeMac(wifiMatches[0].Groups[1].Value);
            if ((Convert.ToInt32(resolvedMac.Substring(0, 2), 16) & 2) != 0)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            return resolvedMac;
        }

        public async Task ExecuteAsync(IRemoteCall shell, Action<string> progress)
        {
            // This is cleared first, so a run that throws leaves it null and ExecuteAlternateAsync
            // refuses to proceed.
            _verifiedMac = null;
            progress(Localizer.GetMessage("Purchase.Checking"));
            string mac = await ResolveDeviceMac(shell);
            string decision;
            // A forced purchase skips the server lookup entirely. It also suppresses the "Denied"
            // message below.
            if (_forcePurchase)
            {
                decision = "purchase_required";
            }
            else if (_forcePhone)
            {
                decision = "phone_required";
            }
            else
            {
                decision = await _processor.CombineAsync(mac, null);
            }
            if (decision == "phone_required")
            {
                if (_phonePrompt == null)
                {
                    throw new IOException(Localizer.GetMessage("Purchase.UseWindow"));
                }
                string phone = await _phonePrompt();
                if (phone == null)
                {
                    throw new OperationCanceledException(Localizer.GetMessage("Purchase.Cancelled"));
                }
                // A malformed phone number throws here; the user is not prompted again.
                decision = await _processor.CombineAsync(mac, NormalizePhone(phone));
            }
            if (decision == "purchase_required" && !_forcePurchase)
            {
                progress(Localizer.GetMessage("Purchase.Denied"));
            }
            // The loop repeats until the server returns a non-code outcome or the prompt returns
            // null.
            while (decision == "purchase_required" || decision == "code_invalid" || decision == "code_not_found")
            {
                if (decision == "code_not_found")
                {
                    progress(Localizer.GetMessage("Purchase.CodeNotFound"));
                }
                if (_codePrompt == null)
                {
                    throw new PurchaseDeniedException();
                }
                // The flag is true when the previous code was rejected, and false on the first
                // prompt after purchase_required.
                string code = await _codePrompt(decision != "purchase_required");
                if (code == null)
                {
                    throw new OperationCanceledException(Localizer.GetMessage("Purchase.Cancelled"));
                }
                decision = await _processor.CombineAlternateAsync(mac, code);
            }
            if (decision == "code_bound_elsewhere" || decision == "code_revoked")
            {
                throw new PurchaseCodeException(decision);
            }
            // Only "allowed" and "temporary" count as success. Any other decision string,
            // including an unknown one, ends in Unavailable.
            if (decision != "allowed" && decision != "temporary")
            {
                throw new IOException(Localizer.GetMessage("Purchase.Unavailable"));
            }
            // The MAC is resolved again before it is recorded, so a device swapped during the
            // prompts is rejected.
            string recheckedMac = await ResolveDeviceMac(shell);
            if (recheckedMac != mac)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            _verifiedMac = mac;
            progress(Localizer.GetMessage(decision == "allowed" ? "Purchase.Allowed" : "Purchase.Temporary"));
        }

        public async Task ExecuteAlternateAsync(IRemoteCall shell, Action<string> progress)
        {
            // This requires a successful ExecuteAsync on this instance beforehand.
            if (_verifiedMac == null)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            string mac;
            // A failed lookup here defers activation instead of failing. A different MAC, though,
            // is an error.
            try
            {
                mac = await ResolveDeviceMac(shell);
            }
            catch (IOException)
            {
                progress(Localizer.GetMessage("Runtime.Deferred"));
                return;
            }
            if (mac != _verifiedMac)
            {
                throw new IOException(Localizer.GetMessage("Purchase.MacError"));
            }
            // Runtime activation needs the processor to also be an ITextFetcher. Otherwise it is
            // deferred.
            ITextFetcher license = _processor as ITextFetcher;
            if (license == null)
            {
                progress(Localizer.GetMessage("Runtime.Deferred"));
                return;
            }
            string code;
            try
            {
                code = await license.ReadAsync(_verifiedMac);
            }
            catch (IOException)
            {
                progress(Localizer.GetMessage("Runtime.Deferred"));
                return;
            }
            if (code == null)
            {
                progress(Localizer.GetMessage("Runtime.Deferred"));
                return;
            }
            try
            {
                bool allowed = await RuntimeActivation.ActivateAsync(shell, _verifiedMac, code);
                progress(Localizer.GetMessage(allowed ? "Purchase.Allowed" : "Runtime.Deferred"));
            }
            catch (RecoveryException ex)
            {
                // A RecoveryException message is shown as-is rather than being localized.
                progress(ex.Message);
            }
            catch (IOException)
            {
                progress(Localizer.GetMessage("Runtime.Deferred"));
            }
        }
    }
}
