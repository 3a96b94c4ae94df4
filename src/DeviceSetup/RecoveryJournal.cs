/*
 * Stores a DeviceProfile snapshot together with phase, endpoint, error, start time and saved
 * setting values as JSON. Save and Load use JavaScriptSerializer, so fields round-trip by their
 * public names.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DeviceSetup
{
	public sealed class RecoveryJournal
	{
		/// <summary>
		/// Defaults to 1 for new journals; Load replaces it with the stored value when the JSON has
		/// one.
		/// </summary>
		public int Version = 1;

		public DeviceProfile Snapshot;

		public string Phase;

		public string Endpoint;

		public string Error;

		public string StartedUtc;

		public string PreviousServices;

		public string W2PreviousUsageMode;

		public bool W2UsageGrantPending;

		public static RecoveryJournal Load(string path)
		{
			return new JavaScriptSerializer().Deserialize<RecoveryJournal>(File.ReadAllText(path));
		}

		/// <summary>
		/// Writes to path + ".new", truncating any leftover, flushes it through to disk, then swaps
		/// it in. An existing journal is kept as path + ".bak", so a crash mid-write leaves the
		/// previous file intact.
		/// </summary>
		public void Save(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string tempPath = path + ".new";
			using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this));
				fileStream.Write(bytes, 0, bytes.Length);
				fileStream.Flush(flushToDisk: true);
			}
			if (File.Exists(path))
			{
				File.Replace(tempPath, path, path + ".bak");
			}
			else
			{
				File.Move(tempPath, path);
			}
		}
	}
}
