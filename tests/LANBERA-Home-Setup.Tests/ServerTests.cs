using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using DeviceAuth;
using Xunit;

namespace DeviceSetup.Tests
{
    /// <summary>A test against the server stand-ins: runs under stubs/with-servers.sh (which sets LANBERA_REPORTS), skipped elsewhere.</summary>
    public sealed class ServerFactAttribute : FactAttribute
    {
        public ServerFactAttribute()
        {
            if (Environment.GetEnvironmentVariable("LANBERA_REPORTS") == null) Skip = "needs the server stand-ins: run through stubs/with-servers.sh";
        }
    }

    public class ServerTests
    {
        [ServerFact]
        public async Task ReportIsStoredRedactedUnderTheIdItGets()
        {
            string log = Path.GetTempFileName();
            var diag = new DiagnosticsReporter(log);
            diag.LogCommand(new[] { "shell", "getprop", "ro.product.model" }, 0, 12, "box 192.168.1.20 aa:bb:cc:dd:ee:ff", "");
            string id = await diag.SendReportAsync();
            File.Delete(log);
            Assert.Matches("^TZH-[A-F0-9]{16}$", id);
            string stored = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("LANBERA_REPORTS"), id + ".json"));
            Assert.Equal(diag.SerializeLog(), stored);
            Assert.Contains("box [ip] [mac]", stored);
        }

        [ServerFact]
        public void RulesUpdateFetchesTheNewerSignedDatabaseAndCachesIt()
        {
            const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo cachePath = typeof(IocScanner).GetField("cachePath", Static), revision = typeof(IocScanner).GetField("revision", Static);
            object oldPath = cachePath.GetValue(null), oldRevision = revision.GetValue(null);
            string dir = Run.NewHome();
            cachePath.SetValue(null, Path.Combine(dir, "current.tzg"));
            revision.SetValue(null, 2026110401L);
            Func<string, long> load = name =>
            {
                object database = typeof(IocScanner).GetMethod(name, Static).Invoke(null, null);
                return (long)database.GetType().GetField("Revision", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(database);
            };
            try
            {
                Assert.Equal(2026121001L, load("DownloadDatabase"));
                Assert.Equal(2026121001L, load("LoadCachedDatabase"));
            }
            finally
            {
                cachePath.SetValue(null, oldPath);
                revision.SetValue(null, oldRevision);
                Directory.Delete(dir, true);
            }
        }

        [ServerFact]
        public async Task PurchaseCheckIsRefused()
        {
            var trace = new List<string>();
            var client = new PurchaseClient { TraceHandler = (name, status, ms) => trace.Add(name + " " + status) };
            IOException error = await Assert.ThrowsAsync<IOException>(() => client.CombineAsync("AA:BB:CC:DD:EE:FF", null));
            Assert.Equal(Localizer.GetMessage("Purchase.Unavailable"), error.Message);
            Assert.Contains("purchase_error_ProtocolError 403", trace);
        }
    }
}
