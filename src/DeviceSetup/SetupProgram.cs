using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceAuth;

namespace DeviceSetup {
 public sealed class PurchaseDeniedException : IOException {
  public PurchaseDeniedException() : base(Localizer.GetMessage("Purchase.Denied")) { }
 }
 public sealed class PurchaseCodeException : IOException {
  public PurchaseCodeException(string reason) : base(Localizer.GetMessage(reason == "code_bound_elsewhere" ? "Purchase.CodeBound" : "Purchase.CodeRevoked")) { }
 }
 internal sealed class ReceiptException : IOException {
  public readonly string Reason;
  public ReceiptException(string reason) : base(Localizer.GetMessage(reason == "date" ? "Purchase.LocalDate" : reason == "expired" || reason == "future" ? "Purchase.ReceiptClock" : "Purchase.ReceiptInvalid")) { Reason = reason; }
 }
 internal sealed class RecoveryException : IOException {
  public RecoveryException() : base(Localizer.GetMessage("Runtime.Recovery")) { }
 }
 internal static class SetupProgram {
  [STAThread]
  private static int Main(string[] args) {
   bool own;
   using (new Mutex(true, "Local\\LANBERA-Home-Setup", out own)) {
    if (!own) { MessageBox.Show(Localizer.GetMessage("Установщик уже запущен.")); return 2; }
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANBERA", "HomeSetup");
    Localizer.LoadLanguage(root);
    try {
     if (args.Length > 0) return RunHeadlessAsync(args, root).GetAwaiter().GetResult();
     Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
     if (!HomeDialog.ShowRiskNotice()) return 0;
     Application.Run(new InstallerForm(root)); return 0;
    } catch (Exception x) {
     if (args.Length == 0) MessageBox.Show(x.Message, "LANBERA Home", MessageBoxButtons.OK, MessageBoxIcon.Error);
     else { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "headless-error.txt"), x.ToString()); }
     return 1;
    }
   }
  }

  /// <summary>Deterministic headless diagnostics; the UI entry point does not parse these commands.</summary>
  private static async Task<int> RunHeadlessAsync(string[] args, string root) {
   string report = Array.IndexOf(args, "--report") is int r && r >= 0 && r + 1 < args.Length ? args[r + 1] : Path.Combine(root, "diagnostic.txt");
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report))); File.WriteAllText(report, "");
   Action<string> line = x => File.AppendAllText(report, x + Environment.NewLine);
   var diag = new DiagnosticsReporter(report + ".diagnostic.json");
   diag.LogStage("headless");
   try {
    if (!RiskNotice.IsAllowed(args[0], args)) { line(RiskNotice.GetText("body")); line("Required: --accept-risk=" + RiskNotice.Version); return 3; }
    PayloadInstaller pack = PayloadInstaller.Install(root);
    line("Payload verified: C847317A6E72FD612595FB93C2DD67C5C951815863EC7F9BA0422CECF473B114");
    if (args[0] == "--self-test") { line("SELF-TEST PASS"); return 0; }
    if (args.Length < 2) throw new ArgumentException(Localizer.GetMessage("Missing device"));
    AdbClient adb = new AdbClient(pack.ResolvePayloadPath("adb/adb.exe")) {
     CommandCompleted = diag.LogCommand,
     StatusChanged = diag.LogStage,
    };
    await adb.ConnectAsync(args[1], line);
    IOperationRunner backend = null; if (args[0] == "--install" && Array.IndexOf(args, "--activation-stdin") >= 0) {
     // The activation code is not a command-line secret: callers provide it on
     // the child's standard input, away from process listings.
     if (!Console.IsInputRedirected) throw new ArgumentException("Activation code must be provided through redirected stdin");
     string code = Console.ReadLine();
     if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Missing activation code");
     var client = new PurchaseClient { TraceHandler = diag.LogStageResult };
     backend = new DeviceActivator(client, null, retry => { if (retry) throw new PurchaseDeniedException(); return Task.FromResult(code); }, true, false);
    }
    AdbController controller = new AdbController(adb, pack, root, line, backend);
    controller.AutoKeepHome = Array.IndexOf(args, "--auto-keep-home") >= 0;
    if (args[0] == "--diagnose") {
     DeviceProfile device = await controller.DetectDeviceAsync(); line(device.DisplayName + " / " + device.Product + " / " + device.Hardware + " / " + device.Home);
    } else if (args[0] == "--check-purchase") {
     await controller.GetDeviceAsync();
     var client = new PurchaseClient { TraceHandler = diag.LogStageResult };
     await new DeviceActivator(client, null, null, false, false).ExecuteAsync(adb, line);
    }
    else if (args[0] == "--scan") {
     DeviceProfile device = await controller.GetDeviceAsync(); string folder = Path.Combine(root, "logs"); Directory.CreateDirectory(folder);
     IocScanner.RunAudit(pack.ResolvePayloadPath("adb/adb.exe"), DeviceRules.ParseAdbEndpoint(args[1]), folder, line, CancellationToken.None, true, device, null, null, false, adb.ConnectedSerial);
    } else if (args[0] == "--install") await controller.InstallAsync(DeviceRules.ParseAdbEndpoint(args[1]));
    else if (args[0] == "--restore") await controller.RestoreStockHomeAsync();
    else throw new ArgumentException(Localizer.GetMessage("Unknown mode"));
    return 0;
   } catch (Exception x) { diag.LogFailure(x); line("FAILED: " + x); return 1; }
  }
 }
}
