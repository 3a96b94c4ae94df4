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
DeviceProfile f=await GetDeviceAsync();
if (f.UsesUgoosModule)await RemoveUgoosModuleAsync(f);
else
{
if (Journal==null)
{
JournalPath=GetStateFilePath(f);
if(!File.Exists(JournalPath))throw new IOException(Localizer.GetMessage("На этом ПК нет журнала данного бокса. Используйте возврат HOME в меню бокса или исходный ПК."));
Journal=RecoveryJournal.Load(JournalPath);
}
Journal.Snapshot.RequireStockHome();
Journal.Snapshot.RequireSameDevice(f);
if(f.ChecksFactoryHomes&&!(await ListFactoryHomesAsync(f)).Contains(Journal.Snapshot.Home))throw new IOException(Localizer.GetMessage("Factory.SavedMissing"));
Journal.Phase="recovery-required";
try{Journal.Save(JournalPath);}catch(IOException){}
logger(Localizer.GetMessage("Возвращаю штатный главный экран…"));
DeviceProfile snapshot=Journal.Snapshot;
await RunAdbAsync("pm","enable","--user","0",snapshot.Home.Split('/')[0]);
if(snapshot.RecoveryState==0 || snapshot.RecoveryState==1)await RunAdbAsync("pm",snapshot.RecoveryState==0?"default-state":"enable","--user","0","com.google.android.tungsten.setupwraith");
await RunAdbAsync("cmd","package","set-home-activity","--user","0",snapshot.Home);
await WakeDeviceAsync();
string z=await StartHomeActivityAsync(snapshot.Home);
if(!z.Contains("Status: ok"))throw new IOException(Localizer.GetMessage("Штатный экран не запустился: ")+z);
await RunAdbAsync("pm",snapshot.State==0?"default-state":"enable","--user","0",snapshot.Home.Split('/')[0]);
string[] hv=snapshot.Home.Split('/');
string w=hv[1].StartsWith(".")?hv[0]+hv[1]:hv[1];
string focusPattern="mCurrentFocus=.*"+Regex.Escape(hv[0]+"/"+w)+"[\\s}]";
int fp=0;
for(int l=0;l<16;l++){
await Task.Delay(500);
if(await ReadCurrentHomeAsync()==snapshot.Home && Regex.IsMatch(await RunAdbAsync("dumpsys","window"),focusPattern))fp++;
else fp=0;
if(fp>=3)break;
}
if(fp<3)throw new IOException(Localizer.GetMessage("Штатный HOME выбран, но не остаётся на экране. Восстановление не подтверждено."));
if(await ReadPackageStateAsync(snapshot.Home.Split('/')[0])!=snapshot.State || await ReadPackageStateAsync("com.google.android.tungsten.setupwraith")!=snapshot.RecoveryState)throw new IOException(Localizer.GetMessage("Состояния системных пакетов после отката отличаются."));
if(f.IsTanixW2)await RevokeUsageAsync();
if((f.G2||f.X11||f.KeepsStockPackages||f.NativeUgoos)&&await IsHomeInstalledAsync())await CallHandoverAsync("restore-remotes",new string[0]);
await EnableAutomaticTimeAsync();
Journal.Phase="restored";Journal.Error="";Journal.Save(JournalPath);
logger(Localizer.GetMessage("Штатный HOME восстановлен. LANBERA Home и данные приложений сохранены."));
}
}
private async Task<bool> IsHomeInstalledAsync()
{
string p=await RunAdbAsync("pm","list","packages","--user","0","info.lanbera.home");
string[] lines=p.Split(new char[]{'\n'},StringSplitOptions.RemoveEmptyEntries).Select(TrimOutput).ToArray();if(lines.Any(IsNotPackageName))throw new IOException("Invalid Ugoos14 package list");
return lines.Contains("package:info.lanbera.home");
}
private async Task<bool> StagePrefsArchiveAsync(bool hasArchive,bool rollbackPending)
{
if(!hasArchive)return false;
string vp=await adb.RunAsync(15000,"shell","su -c 'set -eu; umask 077; vault=/data/adb/lanbera-home-user0; "+
"app=/data/user/0/info.lanbera.home; prefs=$app/shared_prefs; names=\"home-v1.xml home-language.xml home-saver.xml additional-remotes-v1.xml\"; "+
"test ! -L $vault; mkdir -p $vault; test -d $vault; "+
"test \"$(stat -c %u $vault)\" = 0; chmod 700 $vault; archive=$vault/pending.tar; ready=$vault/reinstall.tar; "+
"test ! -L $archive; test ! -L $ready; "+
(rollbackPending?"if test -f $vault/rollback-update-removal && test -f $archive; then mv -f $archive $ready; fi; ":"if test -f $archive; then mv -f $archive $ready; fi; ")+
"if test -f $ready; then echo TZ_PREFS_READY; else echo TZ_PREFS_NONE; fi' 2>&1");
string st=GetLastLine(vp);
if(st=="TZ_PREFS_READY")return true;if(st=="TZ_PREFS_NONE")return false;
throw new IOException("Unable to check Ugoos14 restore state");
}
private async Task VerifyInstalledHomeSignerAsync()
{
string p=(await RunAdbAsync("pm","path","--user","0","info.lanbera.home")).Trim();
string sp=p.StartsWith("package:")?p.Substring(8):"";
 if(!IsHomeApkPath(sp))throw new IOException("Unexpected Ugoos14 Home package path");
string t=Path.GetTempFileName();
try
{
await adb.RunAsync(180000,"pull",sp,t);
 if(ApkSignatureReader.ReadApkSignerSha256(t)!="BC173CE0518098229A86EF757842CD4B1B7D08674DA9B70BE8847E09AC6E25E3")throw new IOException("Unexpected Ugoos14 Home signer");
}
finally{File.Delete(t);}
}
}
}
