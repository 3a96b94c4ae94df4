/*
 * Restores the device's stock launcher over adb from a saved recovery journal, and holds helpers
 * for the add-on home package. RestoreStockHomeAsync loads the journal if none is in memory and
 * marks it recovery-required. It then re-enables the stock home and setup packages and sets the
 * home as default. It waits for that home to keep window focus, checks package states against the
 * snapshot, and marks the journal restored. The helpers query the package list, stage a saved
 * preferences archive in a root-owned vault, and check the installed package's signing
 * certificate.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace DeviceSetup
{
public sealed partial class AdbController
{
internal async Task RestoreStockHomeAsync()
{
DeviceProfile device=await GetDeviceAsync();
// Profiles using the module take a separate removal path; all steps below apply only to the
// journal-based path.
if (device.UsesUgoosModule)await RemoveUgoosModuleAsync(device);
else
{
// A journal already in memory is reused; otherwise it must exist on this PC, since its snapshot is
// the only record of the stock home and package states.
if (Journal==null)
{
JournalPath=GetStateFilePath(device);
if(!File.Exists(JournalPath))throw new IOException(Localizer.GetMessage("На этом ПК нет журнала данного бокса. Используйте возврат HOME в меню бокса или исходный ПК."));
Journal=RecoveryJournal.Load(JournalPath);
}
Journal.Snapshot.RequireStockHome();
Journal.Snapshot.RequireSameDevice(device);
if(device.ChecksFactoryHomes&&!(await ListFactoryHomesAsync(device)).Contains(Journal.Snapshot.Home))throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));
// Marked before any device change, so an interrupted run leaves the journal requiring recovery; a
// failed save here is swallowed.
Journal.Phase="recovery-required";
try{Journal.Save(JournalPath);}catch(IOException){}
logger(Localizer.GetMessage("Возвращаю штатный главный экран…"));
DeviceProfile snapshot=Journal.Snapshot;
await RunAdbAsync("pm","enable","--user","0",snapshot.Home.Split('/')[0]);
// Saved setup state 0 maps to default-state and 1 to enable; any other value leaves that package
// untouched.
if(snapshot.RecoveryState==0 || snapshot.RecoveryState==1)await RunAdbAsync("pm",snapshot.RecoveryState==0?"default-state":"enable","--user","0","com.google.android.tungsten.setupwraith");
await RunAdbAsync("cmd","package","set-home-activity","--user","0",snapshot.Home);
await WakeDeviceAsync();
string status=await StartHomeActivityAsync(snapshot.Home);
if(!status.Contains("Status: ok"))throw new IOException(Localizer.GetMessage("Штатный экран не запустился: ")+status);
await RunAdbAsync("pm",snapshot.State==0?"default-state":"enable","--user","0",snapshot.Home.Split('/')[0]);
string[] homeParts=snapshot.Home.Split('/');
// A short activity name is expanded, e.g. com.a/.Main becomes com.a.Main, to match the full name
// dumpsys prints after the slash.
string activity=homeParts[1].StartsWith(".")?homeParts[0]+homeParts[1]:homeParts[1];
string focusPattern="mCurrentFocus=.*"+Regex.Escape(homeParts[0]+"/"+activity)+"[\\s}]";
int stableChecks=0;
// Up to 16 polls 500 ms apart, about 8 s; three consecutive polls with the home both selected and
// focused are needed, and any miss resets the count.
for(int attempt=0;attempt<16;attempt++){
await Task.Delay(500);
if(await ReadCurrentHomeAsync()==snapshot.Home && Regex.IsMatch(await RunAdbAsync("dumpsys","window"),focusPattern))stableChecks++;
else stableChecks=0;
if(stableChecks>=3)break;
}
if(stableChecks<3)throw new IOException(Localizer.GetMessage("Штатный HOME выбран, но не остаётся на экране. Восстановление не подтверждено."));
if(await ReadPackageStateAsync(snapshot.Home.Split('/')[0])!=snapshot.State || await ReadPackageStateAsync("com.google.android.tungsten.setupwraith")!=snapshot.RecoveryState)throw new IOException(Localizer.GetMessage("Состояния системных пакетов после отката отличаются."));
if(device.IsTanixW2)await RevokeUsageAsync();
if((device.G2||device.X11||device.KeepsStockPackages||device.NativeUgoos)&&await IsHomeInstalledAsync())await CallHandoverAsync("restore-remotes",new string[0]);
await EnableAutomaticTimeAsync();
// Unlike the earlier save, a failure here propagates.
Journal.Phase="restored";Journal.Error="";Journal.Save(JournalPath);
logger(Localizer.GetMessage("Штатный HOME восстановлен. LANBERA Home и данные приложений сохранены."));
}
}
private async Task<bool> IsHomeInstalledAsync()
{
string output=await RunAdbAsync("pm","list","packages","--user","0","info.lanbera.home");
// pm list matches by substring, so lines are trimmed, any non-package line throws, and only an
// exact match counts.
string[] lines=output.Split(new char[]{'\n'},StringSplitOptions.RemoveEmptyEntries).Select(TrimLine).ToArray();if(lines.Any(IsNotPackageLine))throw new IOException("Invalid Ugoos14 package list");
return lines.Contains("package:info.lanbera.home");
}
private async Task<bool> StagePrefsArchiveAsync(bool hasArchive,bool rollbackPending)
{
if(!hasArchive)return false;
// The script rejects symlinked paths, requires a root-owned vault set to mode 700, and moves
// pending.tar to reinstall.tar; with a rollback pending this happens only if the rollback marker
// also exists.
string output=await adb.RunAsync(15000,"shell","su -c 'set -eu; umask 077; vault=/data/adb/lanbera-home-user0; "+
"app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; "+
"test ! -L $vault; mkdir -p $vault; test -d $vault; "+
"test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; "+
"test ! -L $archive; test ! -L $ready; "+
(rollbackPending?"if test -f $vault/rollback-update-removal && test -f $archive; then mv -f $archive $ready; fi; ":"if test -f $archive; then mv -f $archive $ready; fi; ")+
"if test -f $ready; then echo TZ_PREFS_READY; else echo TZ_PREFS_NONE; fi' 2>&1");
// stderr is merged, so only the last line is read; anything other than the two markers throws.
string state=GetLastLine(output);
if(state=="TZ_PREFS_READY")return true;if(state=="TZ_PREFS_NONE")return false;
throw new IOException("Unable to check Ugoos14 restore state");
}
private async Task VerifyInstalledHomeSignerAsync()
{
string output=(await RunAdbAsync("pm","path","--user","0","info.lanbera.home")).Trim();
// Output without the package: prefix yields an empty path for IsHomeApkPath to judge.
string path=output.StartsWith("package:")?output.Substring(8):"";
 if(!IsHomeApkPath(path))throw new IOException("Unexpected Ugoos14 Home package path");
// The pulled APK's signer SHA-256 must equal the fixed value; the temp file is deleted either way.
string localPath=Path.GetTempFileName();
try
{
await adb.RunAsync(180000,"pull",path,localPath);
 if(ApkSignatureReader.ReadApkSignerSha256(localPath)!="BC173CE0518098229A86EF757842CD4B1B7D08674DA9B70BE8847E09AC6E25E3")throw new IOException("Unexpected Ugoos14 Home signer");
}
finally{File.Delete(localPath);}
}
}
}
