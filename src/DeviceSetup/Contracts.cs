using System;
using System.IO;
using System.Threading.Tasks;

namespace DeviceSetup
{
    /// <summary>One ADB command line; AdbClient runs it through the kit's adb.exe.</summary>
    public interface IRemoteCall
    {
        Task<string> RunAsync(int timeoutMs, params string[] args);
    }

    /// <summary>The check that runs on the box before anything is installed (TV Box Guard).</summary>
    public interface IFileTransfer
    {
        Task TransferAsync(string serial, DeviceProfile profile, string logDirectory, Action<string> log);
    }

    /// <summary>The purchase decision for a box MAC, with a phone number or an activation code.</summary>
    public interface IStringProcessor
    {
        Task<string> CombineAsync(string mac, string phone);
        Task<string> CombineAlternateAsync(string mac, string code);
    }

    /// <summary>The signed receipt for a box MAC, or null while none is due.</summary>
    public interface ITextFetcher
    {
        Task<string> ReadAsync(string mac);
    }

    /// <summary>The purchase check: before the box is changed, and the runtime activation after.</summary>
    public interface IOperationRunner
    {
        Task ExecuteAsync(IRemoteCall shell, Action<string> progress);
        Task ExecuteAlternateAsync(IRemoteCall shell, Action<string> progress);
    }

    /// <summary>The ADB transport to the box was lost.</summary>
    public sealed class ShellException : IOException
    {
        public ShellException(string message) : base(message) { }
    }

    /// <summary>Runs shell commands as the shell user where adbd runs as root (Tanix W2).</summary>
    public sealed class ShellRootProxy : IRemoteCall
    {
        readonly IRemoteCall inner;

        public ShellRootProxy(IRemoteCall inner) { this.inner = inner; }

        public Task<string> RunAsync(int timeoutMs, params string[] args)
        {
            if (args.Length < 2 || args[0] != "shell") return inner.RunAsync(timeoutMs, args);
            string[] wrapped = new string[args.Length + 2];
            wrapped[0] = "shell"; wrapped[1] = "su"; wrapped[2] = "2000";
            Array.Copy(args, 1, wrapped, 3, args.Length - 1);
            return inner.RunAsync(timeoutMs, wrapped);
        }
    }
}
