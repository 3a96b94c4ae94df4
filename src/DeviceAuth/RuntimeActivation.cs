using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using DeviceSetup;

namespace DeviceAuth
{
    /// <summary>Hands the signed purchase receipt to the Home app on the box.</summary>
    internal static class RuntimeActivation
    {
        public static async Task<bool> ActivateAsync(IRemoteCall shell, string mac, string receipt)
        {
            string result = await shell.RunAsync(20000, "shell", "content", "call", "--uri", "content://info.lanbera.home.handover", "--method", "runtime-activate", "--arg", mac, "--extra", "receipt:s:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(receipt)));
            string entitlement = AdbController.ExtractField(result, "entitlement");
            if (entitlement == "recovery_required")
            {
                throw new RecoveryException();
            }
            return entitlement == "allowed" || entitlement == "confirmed";
        }
    }
}
