/*
 * Holds the identity of a connected Android box, read into public fields, and turns it into
 * decisions by exact comparison against known value sets. Per-model properties require a
 * particular User, Sdk and identity fields, and most also require an exact Fingerprint. Aggregate
 * properties such as HomeOnly, NativeUgoos, IsUgoos14 and ChecksFactoryHomes combine these with
 * OR, while StockHome and UgoosLabel pick the first matching model in a fixed order. The Require
 * methods are guards that throw InvalidOperationException with a localized message.
 * RequireSupportedDevice runs first inside the other two: RequireSameDevice compares two
 * snapshots, and RequireStockHome validates the recorded launcher and state values.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
[assembly: ComVisible(false)]
[assembly: Guid("c6a08ed0-0f2b-4355-8b99-9645a403b807")]
[assembly: AssemblyCompany("LANBERA")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCopyright("© 2026 LANBERA")]
[assembly: AssemblyDescription("Установка LANBERA Home APK")]
[assembly: AssemblyFileVersion("4.0.14.1")]
[assembly: AssemblyInformationalVersion("4.0.14")]
[assembly: AssemblyProduct("LANBERA Home Setup")]
[assembly: AssemblyTitle(".")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyVersion("4.0.14.1")]
[assembly: InternalsVisibleTo("LANBERA-Home-Setup.Tests")]
namespace DeviceSetup
{
	public sealed class DeviceProfile
	{
		/// <summary>
		/// Component name of the stock launcher for IsTanixW2 profiles; StockHome returns it, and
		/// RequireStockHome accepts only this Home for them.
		/// </summary>
		internal const string W2StockHome = "com.oranth.tvlauncher/.MainActivity";

		/// <summary>
		/// Either entry counts as a stock Home for IsTox1 profiles; Array.IndexOf matches exactly,
		/// so a different casing or activity suffix fails.
		/// </summary>
		internal static readonly string[] Tox1Launchers = new string[] { "com.droidlogic.mboxlauncher/.Launcher", "com.android.launcher3/.Launcher" };

		public string Brand;

		public string Manufacturer;

		public string Model;

		public string Product;

		public string Hardware;

		public string Board;

		public string Platform;

		public string Serial;

		public string Fingerprint;

		public string Release;

		/// <summary>
		/// Current home activity in package/.Activity form; StockHome, NativeUgoosVendorHome and
		/// RequireStockHome compare it against stock values.
		/// </summary>
		public string Home;

		/// <summary>
		/// User id; every per-model check with a User test accepts only 0.
		/// </summary>
		public int User;

		/// <summary>
		/// RequireStockHome accepts only 0 or 1 here.
		/// </summary>
		public int State;

		/// <summary>
		/// RequireStockHome accepts only -1, 0 or 1 here.
		/// </summary>
		public int RecoveryState;

		public int Sdk;

		public string[] Tox1FactoryHomes;

		/// <summary>
		/// When set on an IsUgoos14 profile, StockHome returns the TV launcher instead of the
		/// vendor or launcher3 one.
		/// </summary>
		public bool UgoosAtv;

		/// <summary>
		/// Shared pattern of the per-model checks: the field tests come first, then the Fingerprint
		/// is compared with case-sensitive ordinal ==, so any other build of the same model gives
		/// false.
		/// </summary>
		internal bool IsKm6
		{
			get
			{
				if (User == 0 && Sdk == 29 && Brand == "MECOOL" && Model == "KM6" && Product == "KM6" && Hardware == "KM6")
				{
					return Fingerprint == "MECOOL/KM6/KM6:10/QTT2.200903.001/V4.20201026:user/release-keys";
				}
				return false;
			}
		}

		/// <summary>
		/// Accepts two identity families. The first is one fixed Brand/Model/Product/Hardware set
		/// with one fingerprint. The second is a Brand/Product/Hardware set whose Model is one of
		/// two values, each paired with its own fingerprint, so a Model combined with the other
		/// pair's fingerprint gives false.
		/// </summary>
		public bool IsTox3
		{
			get
			{
				if (User != 0 || Sdk != 30)
				{
					return false;
				}
				if (Model == "TOX3" && Brand == "TOX" && Product == "TOX3" && Hardware == "TOX3" && Fingerprint == "Droidlogic/franklin/franklin:11/RD2A.211001.002/eng.ugoos.20241108.153414:userdebug/test-keys")
				{
					return true;
				}
				if (!(Brand == "UGOOS") || !(Product == "X4Q") || !(Hardware == "X4Q"))
				{
					return false;
				}
				if (!(Model == "TOX3") || !(Fingerprint == "Droidlogic/franklin/franklin:11/RD2A.211001.002/eng.ugoos.20241111.140057:userdebug/test-keys"))
				{
					if (Model == "X4Q")
					{
						return Fingerprint == "Droidlogic/franklin/franklin:11/RD2A.211001.002/eng.ugoos.20240401.145042:userdebug/test-keys";
					}
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Apart from IsKinhankG1, the Sdk 34 branches test neither User nor Fingerprint; Brand
		/// compares case-insensitively while the other fields stay exact.
		/// </summary>
		public bool HomaticsLite => IsKinhankG1 || (Sdk == 34 && Hardware == "YYZ" && ((string.Equals(Brand, "Homatics", StringComparison.OrdinalIgnoreCase) && Model == "Box R Lite 4K" && Product == "SEI700BHM") || (string.Equals(Brand, "Kickpi", StringComparison.OrdinalIgnoreCase) && Model == "KP1" && Product == "SEI700BKP")));

		/// <summary>
		/// True for any listed model group, plus two inline Sdk 34 devices matched only on
		/// case-insensitive Brand and exact Model, Product and Hardware.
		/// </summary>
		public bool HomeOnly => IsTanixW2 || IsX98S500 || IsKm6 || NativeUgoos || IsTox3 || HomaticsLite || G2 || XiaomiHomeOnly || (Sdk == 34 && string.Equals(Brand, "Dcolor", StringComparison.OrdinalIgnoreCase) && Model == "GD1 4K" && Product == "GD1" && Hardware == "YUL") || (Sdk == 34 && string.Equals(Brand, "Dcolor", StringComparison.OrdinalIgnoreCase) && Model == "Dcolor GD2" && Product == "GD2" && Hardware == "YHT");

		internal bool IsTox5
		{
			get
			{
				if (User == 0 && Sdk == 34 && Brand == "TOX" && Model == "TOX5" && Product == "tmx5miks" && Hardware == "tmx5miks")
				{
					return Fingerprint == "Droidlogic/franklin/franklin:14/UD2A.240505.001.W1/eng.ugoos.20260818.124953:userdebug/test-keys";
				}
				return false;
			}
		}

		internal bool IsSk4
		{
			get
			{
				if (User == 0 && Sdk == 34 && Brand == "UGOOS" && Model == "SK4" && Product == "umx5msks" && Hardware == "umx5msks")
				{
					return Fingerprint == "Droidlogic/franklin/franklin:14/UD2A.240505.001.W1/eng.ugoos.20260903.162445:userdebug/test-keys";
				}
				return false;
			}
		}

		internal bool IsAm9Pro
		{
			get
			{
				if (User == 0 && Sdk == 34 && Brand == "UGOOS" && Model == "AM9 PRO" && Product == "umx5jyks_arm64" && Hardware == "umx5jyks")
				{
					if (!(Fingerprint == "Droidlogic/franklin/franklin:14/UD2A.240505.001.W1/eng.ugoos.20260505.151423:userdebug/test-keys"))
					{
						return Fingerprint == "Droidlogic/franklin/franklin:14/UD2A.240505.001.W1/eng.ugoos.20260903.151956:userdebug/test-keys";
					}
					return true;
				}
				return false;
			}
		}

		internal bool IsX5m
		{
			get
			{
				if (User == 0 && Sdk == 34 && Brand == "UGOOS" && Model == "X5M" && Product == "xmx5miks" && Hardware == "xmx5miks")
				{
					return Fingerprint == "Droidlogic/franklin/franklin:14/UD2A.240505.001.W1/eng.ugoos.20260903.165206:userdebug/test-keys";
				}
				return false;
			}
		}

		internal bool IsTox1
		{
			get
			{
				if (User == 0 && Sdk == 28 && Release == "9" && Brand == "TOX" && Manufacturer == "TOX" && Model == "TOX1" && Product == "TOX1" && Hardware == "TOX1" && Board == "TOX1")
				{
					return Fingerprint == "Droidlogic/franklin/franklin:9/PPR1.180610.011/20201216:userdebug/release-keys";
				}
				return false;
			}
		}

		internal bool IsX2Cube
		{
			get
			{
				if (User == 0 && Sdk == 28 && Release == "9" && Brand == "Model" && Manufacturer == "X2" && Model == "Model-X2" && Product == "X2CUBE" && Hardware == "X2CUBE" && Board == "X2CUBE" && Platform == "X2CUBE")
				{
					return Fingerprint == "Ugoos/AM3/AM3:9/PPR1.180610.011/20221007:userdebug/release-keys";
				}
				return false;
			}
		}

		internal bool IsX98S500
		{
			get
			{
				if (User == 0 && Sdk == 30 && Brand == "Droidlogic" && Model == "X98_S500" && Product == "oppen" && Hardware == "oppen")
				{
					return Fingerprint == "Droidlogic/oppen/oppen:11/RD2A.211001.002/eng.yxt-rd.20230413.211933:userdebug/test-keys";
				}
				return false;
			}
		}

		internal bool IsTanixW2
		{
			get
			{
				if (User == 0 && Sdk == 30 && Brand == "Google" && Model == "W2" && Product == "p281" && Hardware == "p281")
				{
					return Fingerprint == DeviceRules.BuildFingerprint;
				}
				return false;
			}
		}

		/// <summary>
		/// Every other profile gets Brand + " " + Model; a null field concatenates as empty text.
		/// </summary>
		internal string DisplayName
		{
			get
			{
				if (!IsTanixW2)
				{
					return Brand + " " + Model;
				}
				return "Tanix W2";
			}
		}

		/// <summary>
		/// True for IsTox1, IsX2Cube, IsX98S500 or IsTanixW2.
		/// </summary>
		internal bool ChecksFactoryHomes
		{
			get
			{
				if (!IsTox1 && !IsX2Cube && !IsX98S500)
				{
					return IsTanixW2;
				}
				return true;
			}
		}

		internal bool KeepsStockPackages
		{
			get
			{
				if (IsX98S500 || IsTanixW2)
				{
					return true;
				}
				return false;
			}
		}

		internal bool IsAm6
		{
			get
			{
				if (User == 0 && Sdk == 28 && Brand == "UGOOS" && Model == "UGOOS-AM6" && Product == "AM6" && Hardware == "AM6")
				{
					return Fingerprint == "Ugoos/AM3/AM3:9/PPR1.180610.011/20221007:userdebug/release-keys";
				}
				return false;
			}
		}

		internal bool IsX3
		{
			get
			{
				if (User == 0 && Sdk == 28 && Brand == "Model" && Model == "Model-X3" && Product == "X3" && Hardware == "X3")
				{
					if (!(Fingerprint == "Ugoos/AM3/AM3:9/PPR1.180610.011/20220830:userdebug/release-keys"))
					{
						return Fingerprint == "Ugoos/AM3/AM3:9/PPR1.180610.011/20221007:userdebug/release-keys";
					}
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Matches Brand and either Model value case-insensitively, with no Product, Hardware or
		/// Fingerprint check, so any such build on Sdk 34 with User 0 qualifies.
		/// </summary>
		internal bool IsSk1 => User == 0 && Sdk == 34 && string.Equals(Brand, "UGOOS", StringComparison.OrdinalIgnoreCase) && (string.Equals(Model, "SK1", StringComparison.OrdinalIgnoreCase) || string.Equals(Model, "SK1 Lite", StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// Overlaps IsUgoos14 through IsSk1 and IsAm9Pro, which belong to both groups.
		/// </summary>
		internal bool NativeUgoos
		{
			get
			{
				if (!IsSk1 && !IsAm9Pro && !IsX3 && !IsAm6 && !IsTox1)
				{
					return IsX2Cube;
				}
				return true;
			}
		}

		public bool IsUgoos14
		{
			get
			{
				if (!IsTox5 && !IsSk4 && !IsX5m && !IsSk1)
				{
					return IsAm9Pro;
				}
				return true;
			}
		}

		/// <summary>
		/// True only for IsTox5, IsSk4 or IsX5m, because the other two IsUgoos14 members, IsSk1 and
		/// IsAm9Pro, are part of NativeUgoos.
		/// </summary>
		internal bool UsesUgoosModule => IsUgoos14 && !NativeUgoos;

		/// <summary>
		/// The first match wins in this order, and a profile matching none throws, so callers need
		/// one of the listed properties to be true.
		/// </summary>
		internal string UgoosLabel
		{
			get
			{
				if (IsX2Cube)
				{
					return "X2 Cube";
				}
				if (IsTox1)
				{
					return "TOX1";
				}
				if (IsAm6)
				{
					return "Ugoos AM6";
				}
				if (IsX3)
				{
					return "Ugoos X3";
				}
				if (IsSk1)
				{
					return "UGOOS SK1";
				}
				if (IsAm9Pro)
				{
					return "UGOOS AM9 Pro";
				}
				if (IsX5m)
				{
					return "UGOOS X5M";
				}
				if (IsSk4)
				{
					return "UGOOS SK4";
				}
				if (IsTox5)
				{
					return "TOX5 Lite";
				}
				throw new InvalidOperationException(Localizer.GetMessage("Ugoos.Model"));
			}
		}

		/// <summary>
		/// Order matters. IsX3 is caught before NativeUgoos and gets the TV launcher, as does an
		/// IsSk1 or IsAm9Pro profile with UgoosAtv set. Example: IsAm9Pro with UgoosAtv false
		/// misses the X3/ATV branch and returns the launcher3 component.
		/// </summary>
		internal string StockHome
		{
			get
			{
				if (IsTanixW2)
				{
					return W2StockHome;
				}
				if (IsTox1)
				{
					// IsTox1 has no single stock launcher, so the current Home counts only if it
					// is a Tox1Launchers entry; otherwise the call throws.
					if (Array.IndexOf(Tox1Launchers, Home) >= 0)
					{
						return Home;
					}
					throw new InvalidOperationException(Localizer.GetMessage("TOX1.Stock"));
				}
				if (IsX3 || (IsUgoos14 && UgoosAtv))
				{
					return "com.google.android.tvlauncher/.MainActivity";
				}
				if (NativeUgoos)
				{
					return "com.android.launcher3/.Launcher";
				}
				if (IsSk4 || IsX5m)
				{
					return "com.uapplication.launcher/.LauncherActivity";
				}
				if (IsTox5)
				{
					return "com.trustonx.toxlauncher/.Launcher";
				}
				// Reached by profiles such as IsKm6, IsTox3 or IsKinhankG1, which have no stock
				// home here.
				throw new InvalidOperationException(Localizer.GetMessage("Ugoos.Model"));
			}
		}

		/// <summary>
		/// Sdk, Brand and Hardware must match first, then Model and Product must form one of the
		/// listed pairs; User and Fingerprint are not checked.
		/// </summary>
		public bool X11
		{
			get
			{
				if (Sdk == 34 && Brand == "Google" && Hardware == "ross")
				{
					if (Model == "ross" && Product == "ross")
					{
						return true;
					}
					if (Model == "X11" && (Product == "ross" || Product == "RTD1325_AOSP_BOX"))
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool MiBox9 => Sdk == 28 && string.Equals(Brand, "Xiaomi", StringComparison.OrdinalIgnoreCase) && Model == "MIBOX4" && Product == "oneday" && Hardware == "oneday";

		public bool XiaomiHomeOnly => MiBox9 || (Sdk == 34 && string.Equals(Brand, "Xiaomi", StringComparison.OrdinalIgnoreCase) && ((Model == "MiTV-AFKR0" && Product == "jaws" && Hardware == "jaws") || (Model == "MiTV-AYFR0" && Product == "soul" && Hardware == "soul")));

		public bool G2 => Sdk == 34 && string.Equals(Brand, "RockTek", StringComparison.OrdinalIgnoreCase) && Model == "RT-G2" && Product == "SEI804RT" && Hardware == "YYJ";

		internal bool IsKinhankG1
		{
			get
			{
				if (User == 0 && Sdk == 34 && Release == "14" && Brand == "KINHANK" && Model == "G1" && Product == "JHSCX4" && Hardware == "YEG")
				{
					return Fingerprint == "KINHANK/JHSCX4/YEG:14/UKG/20250313:user/release-keys";
				}
				return false;
			}
		}

		/// <summary>
		/// A device passes if any explicit model property matches or DeviceRules.IsSupportedBox
		/// accepts the raw fields. A blank Serial also fails with the same message, since
		/// RequireSameDevice uses Serial to tell boxes apart.
		/// </summary>
		public void RequireSupportedDevice()
		{
			if (!IsTanixW2 && !IsX98S500 && !IsKm6 && !IsX2Cube && !IsTox1 && !IsAm6 && !IsX3 && !IsTox3 && !IsUgoos14 && !IsKinhankG1 && !DeviceRules.IsSupportedBox(Brand, Model, Product, Hardware, User, Sdk))
			{
				throw new InvalidOperationException(Localizer.GetMessage("Device.Unsupported"));
			}
			if (string.IsNullOrWhiteSpace(Serial))
			{
				throw new InvalidOperationException(Localizer.GetMessage("Device.Unsupported"));
			}
		}

		public void RequireSameDevice(DeviceProfile other)
		{
			// Both profiles are validated first, so an unsupported snapshot reports
			// Device.Unsupported before any mismatch. Identity is then exact equality of Serial,
			// Product and Hardware.
			RequireSupportedDevice();
			other.RequireSupportedDevice();
			if (Serial != other.Serial || Product != other.Product || Hardware != other.Hardware)
			{
				throw new InvalidOperationException(Localizer.GetMessage("Это другой бокс. Журнал восстановления ему не подходит."));
			}
		}

		/// <summary>
		/// True only when an IsAm9Pro or IsSk1 box runs the vendor launcher, which RequireStockHome
		/// then accepts alongside StockHome.
		/// </summary>
		internal bool NativeUgoosVendorHome
		{
			get
			{
				if (!IsAm9Pro && !IsSk1)
				{
					return false;
				}
				return Home == "com.uapplication.launcher/.LauncherActivity";
			}
		}

		public void RequireStockHome()
		{
			RequireSupportedDevice();
			// The first matching model decides the Home test. IsTanixW2 needs W2StockHome,
			// IsX98S500 asks DeviceRules.IsRestorableComponent, IsTox1 needs a Tox1Launchers
			// entry, a non-native profile asks DeviceRules.IsLauncherActivity, and a native one
			// needs StockHome or the vendor home. If that test fails, an IsTox3 profile still
			// passes with the quickstep launcher3 component. Separately, State must be 0 to 1 and
			// RecoveryState -1 to 1.
			if ((!(IsTanixW2 ? (Home == W2StockHome) : (IsX98S500 ? DeviceRules.IsRestorableComponent(Home) : (IsTox1 ? (Array.IndexOf(Tox1Launchers, Home) >= 0) : ((!NativeUgoos) ? DeviceRules.IsLauncherActivity(Home) : (Home == StockHome || NativeUgoosVendorHome))))) && (!IsTox3 || !(Home == "com.android.launcher3/.uioverrides.QuickstepLauncher"))) || State < 0 || State > 1 || RecoveryState < -1 || RecoveryState > 1)
			{
				throw new InvalidOperationException(Localizer.GetMessage("Нет достоверного снимка штатного HOME. Переключение остановлено."));
			}
		}
	}
}
