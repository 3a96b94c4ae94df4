using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DeviceSetup
{
	public sealed class RecoveryJournal
	{
		public int Version = 1;

		public DeviceProfile Snapshot;

		public string Phase;

		public string Endpoint;

		public string Error;

		public string StartedUtc;

		public string PreviousServices;

		public string W2PreviousUsageMode;

		public bool W2UsageGrantPending;

		public static RecoveryJournal Load(string s)
		{
			return new JavaScriptSerializer().Deserialize<RecoveryJournal>(File.ReadAllText(s));
		}

		public void Save(string s)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(s));
			string text = s + ".new";
			using (FileStream fileStream = new FileStream(text, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Flush(flushToDisk: true);
			}
			if (File.Exists(s))
			{
				File.Replace(text, s, s + ".bak");
			}
			else
			{
				File.Move(text, s);
			}
		}
	}
}
