/*
 * Unpacks an installation payload that is embedded in the running assembly as a zip resource,
 * verifies it, and removes older payload folders. Install checks the archive hash, reads the
 * payload.json manifest, and extracts every listed file into a folder named after the archive
 * hash. It then copies the component APKs out of the home APK and checks each APK's file hash and
 * signer certificate hash, which ApkSignatureReader gets by parsing the APK Signature Scheme v2
 * block. All SHA-256 values are uppercase hex without dashes and are compared case-sensitively, so
 * the manifest must use the same form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DeviceSetup {
/// <summary>
/// Manifest entry for one APK: file is resolved under the install root, Sha256 is matched against
/// the file contents and signerSha256 against ReadApkSignerSha256.
/// </summary>
public sealed class ApkInfo
{
    public string file;
    public string label;
    public string packageName;
    public string Sha256;
    public string signerSha256;
    public long versionCode;
    public ApkInfo() { }
}
/// <summary>
/// Deserialized from payload.json by JavaScriptSerializer; files maps each relative path to the
/// expected SHA-256 of its extracted contents.
/// </summary>
public sealed class PayloadManifest
{
    public System.Collections.Generic.Dictionary<string, string> files;
    public ApkInfo home;
    public ApkInfo[] components;
    public PayloadManifest() { }
}
public sealed class PayloadInstaller
{
    /// <summary>
    /// Must equal the hash of the embedded payload.zip. Its first 16 characters also name the
    /// install folder, so each distinct archive gets its own payload- directory.
    /// </summary>
    private const string ExpectedArchiveSha256 = "C847317A6E72FD612595FB93C2DD67C5C951815863EC7F9BA0422CECF473B114";
    public string InstallRoot; public static string ComputeFileSha256(string path)
    {
        using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    /// <summary>
    /// The combined path is normalized and must begin with the root plus a separator, so "..\x.apk"
    /// or an absolute path that leaves the root throws, as does the root itself.
    /// </summary>
    public string ResolvePayloadPath(string relativePath) { var fullPath = Path.GetFullPath(Path.Combine(this.InstallRoot, relativePath)); if (!fullPath.StartsWith(this.InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Localizer.GetMessage("Invalid payload path")); return fullPath; }
    public PayloadManifest Manifest;
    /// <summary>
    /// Returns an installer whose Manifest and InstallRoot are set only after every file has passed
    /// its checks; any mismatch throws InvalidDataException.
    /// </summary>
    public static PayloadInstaller Install(string baseDirectory)
    {
        var installer = new PayloadInstaller { InstallRoot = Path.GetFullPath(Path.Combine(baseDirectory, "payload-" + ExpectedArchiveSha256.Substring(0, 16))) }; Directory.CreateDirectory(installer.InstallRoot);
        using (var archiveStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            if (archiveStream == null) throw new InvalidDataException(Localizer.GetMessage("В EXE отсутствует комплект установки."));
            // Hashing reads the resource stream to its end, so the next line rewinds it before
            // ZipArchive reads it.
            using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(archiveStream)).Replace("-", "") != ExpectedArchiveSha256) throw new InvalidDataException(Localizer.GetMessage("Повреждён установщик. Скачайте его заново."));
            archiveStream.Position = 0;
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
            {
                using (var reader = new StreamReader(archive.GetEntry("payload.json").Open())) installer.Manifest = new JavaScriptSerializer().Deserialize<PayloadManifest>(reader.ReadToEnd());
                // A file that already exists with the expected hash is skipped. Otherwise it is
                // written to a ".new" file and hashed, and it replaces the target only if the hash
                // matches.
                foreach (var item in installer.Manifest.files) { var target = installer.ResolvePayloadPath(item.Key); if (File.Exists(target) && ComputeFileSha256(target) == item.Value) continue; var entry = archive.GetEntry(item.Key) ?? throw new InvalidDataException(Localizer.GetMessage("Missing ") + item.Key); Directory.CreateDirectory(Path.GetDirectoryName(target)); var tempPath = target + ".new"; using (var source = entry.Open())
                    using (var destination = File.Create(tempPath)) source.CopyTo(destination); if (ComputeFileSha256(tempPath) != item.Value) throw new InvalidDataException(Localizer.GetMessage("Повреждён файл ") + item.Key); if (File.Exists(target)) File.Delete(target); File.Move(tempPath, target); }
            }
        }
        // Components are taken from the home APK's assets by file name alone, and nothing is
        // hashed while writing. The loop at the next statement checks them.
        using (var homeApk = ZipFile.OpenRead(installer.ResolvePayloadPath(installer.Manifest.home.file)))
            foreach (var component in installer.Manifest.components) { var target = installer.ResolvePayloadPath(component.file); if (File.Exists(target) && ComputeFileSha256(target) == component.Sha256) continue; var entry = homeApk.GetEntry("assets/payload/rtg2/apps/" + Path.GetFileName(component.file)) ?? throw new InvalidDataException(Localizer.GetMessage("Missing bundled component ") + component.label); Directory.CreateDirectory(Path.GetDirectoryName(target)); using (var source = entry.Open())
                    using (var destination = File.Create(target)) source.CopyTo(destination); }
        // The home APK and each component must match both the content hash and the signer
        // certificate hash. Stale folders are removed only after that succeeds.
        foreach (var apk in new[] { installer.Manifest.home }.Concat(installer.Manifest.components)) if (ComputeFileSha256(installer.ResolvePayloadPath(apk.file)) != apk.Sha256 || ApkSignatureReader.ReadApkSignerSha256(installer.ResolvePayloadPath(apk.file)) != apk.signerSha256) throw new InvalidDataException(Localizer.GetMessage("APK payload identity mismatch: ") + apk.label); installer.RemoveStalePayloads(); return installer;
    }
    /// <summary>
    /// Only these names are deleted from stale folders. A folder that still holds anything else
    /// makes the non-recursive Directory.Delete throw, and that error is swallowed.
    /// </summary>
    private static readonly string[] PayloadRootFiles = new[] { "Home.apk", "ugoos14.zip", "ugoos-tv-store.apk", "THIRD-PARTY-NOTICES.md" };
    private static readonly string[] AdbFiles = new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll", "libwinpthread-1.dll", "NOTICE.txt", "source.properties" };
    private static readonly string[] ComponentFiles = new[] { "G2_AI_VISION_v1.6.0.apk", "STESH.apk", "Subscriptions_v1.0.7.apk", "TV_Boxes_v1.0.1.apk", "LANBERA_RTG2_SMB_Client_v1.4.0.apk" };
    /// <summary>
    /// Swallows only IOException and UnauthorizedAccessException; any other exception propagates.
    /// </summary>
    private static void IgnoreIoErrors(Action action)
    {
        try { action(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private static void DeleteKnownFiles(string directory, string[] fileNames)
    {
        // Returns without action for a missing directory or a reparse point, so a link is never
        // followed into another tree.
        if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
        // A missing file makes GetAttributes throw FileNotFoundException, an IOException, which is
        // ignored.
        foreach (var fileName in fileNames) { var path = Path.Combine(directory, fileName); IgnoreIoErrors(() => { if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0) File.Delete(path); }); }
        Directory.Delete(directory, false);
    }
    internal void RemoveStalePayloads()
    {
        var current = new DirectoryInfo(this.InstallRoot);
        IgnoreIoErrors(() =>
        {
            // Does nothing at all if the install root or any of its ancestors is a reparse point.
            for (var directory = current; directory != null; directory = directory.Parent) if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (var candidate in current.Parent.EnumerateDirectories("payload-*"))
            {
                // Skips the current folder and any name that is not exactly "payload-" followed by
                // 16 hex digits.
                if (!candidate.Name.Equals(current.Name, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(candidate.Name, @"\Apayload-[0-9A-Fa-f]{16}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    IgnoreIoErrors(() =>
                    {
                        if ((candidate.Attributes & FileAttributes.ReparsePoint) != 0) return;
                        // Subfolders are emptied first so that the candidate folder itself can
                        // then be deleted non-recursively.
                        IgnoreIoErrors(() => DeleteKnownFiles(Path.Combine(candidate.FullName, "adb"), AdbFiles));
                        IgnoreIoErrors(() => DeleteKnownFiles(Path.Combine(candidate.FullName, "components"), ComponentFiles));
                        DeleteKnownFiles(candidate.FullName, PayloadRootFiles);
                    });
                }
            }
        });
    }
}
public static class ApkSignatureReader
{
    /// <summary>
    /// Reads a little-endian uint32 length and that many bytes. Lengths over 32 MiB or past the end
    /// of the stream throw.
    /// </summary>
    private static byte[] ReadLengthPrefixed(BinaryReader reader) { uint length = reader.ReadUInt32(); if (length > 33554432 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException(Localizer.GetMessage("Invalid APK signature length")); return reader.ReadBytes((int)length); }
    /// <summary>
    /// Returns the SHA-256 of the first certificate of the single v2 signer. The signature itself
    /// is not verified.
    /// </summary>
    public static string ReadApkSignerSha256(string path)
    {
        using (var stream = File.OpenRead(path)) using (var reader = new BinaryReader(stream))
        {
            if (stream.Length < 22) throw new InvalidDataException(Localizer.GetMessage("APK truncated"));
            // The end-of-central-directory record is 22 bytes plus a comment of up to 65535 bytes.
            // For a 100000-byte file the tail is 65557 bytes, starting at 34443.
            int tailLength = (int)Math.Min(stream.Length, 22 + 65535);
            stream.Position = stream.Length - tailLength;
            var tail = reader.ReadBytes(tailLength); int eocdOffset = -1;
            // Scans backward for the record signature. A match counts only if its comment length
            // places the record's end exactly at the file's end.
            for (int i = tail.Length - 22; i >= 0; i--) if (BitConverter.ToUInt32(tail, i) == 101010256 && i + 22 + BitConverter.ToUInt16(tail, i + 20) == tail.Length) { eocdOffset = i; break; }
            if (eocdOffset < 0) throw new InvalidDataException(Localizer.GetMessage("APK EOCD absent"));
            long centralDirectoryOffset = BitConverter.ToUInt32(tail, eocdOffset + 16); if (centralDirectoryOffset < 32 || centralDirectoryOffset > stream.Length) throw new InvalidDataException(Localizer.GetMessage("APK directory invalid"));
            // The 24 bytes just before the central directory hold the block size and the 16-byte
            // magic.
            stream.Position = centralDirectoryOffset - 24; ulong blockSize = reader.ReadUInt64(); string magic = Encoding.ASCII.GetString(reader.ReadBytes(16));
            // The size excludes the block's leading 8-byte size field, so the block cannot start
            // before offset 0.
            if (magic != "APK Sig Block 42" || blockSize < 24 || blockSize > 33554432 || blockSize > (ulong)(centralDirectoryOffset - 8)) throw new InvalidDataException(Localizer.GetMessage("APK signing block absent"));
            // With the directory at 10000 and a size of 1000, the block starts at 9000. Its
            // leading size must repeat the 1000, and the ID-value pairs run from 9008 to 9976.
            stream.Position = centralDirectoryOffset - (long)blockSize - 8; if (reader.ReadUInt64() != blockSize) throw new InvalidDataException(Localizer.GetMessage("APK signing block mismatch"));
            while (stream.Position < centralDirectoryOffset - 24)
            {
                ulong entryLength = reader.ReadUInt64(); if (entryLength < 4 || entryLength > 33554432 || (long)entryLength > centralDirectoryOffset - 24 - stream.Position) throw new InvalidDataException(Localizer.GetMessage("APK signing entry invalid"));
                uint entryId = reader.ReadUInt32(); var entryValue = reader.ReadBytes((int)entryLength - 4);
                // Values of other IDs have already been read, so skipping them keeps the stream
                // aligned to the next pair.
                if (entryId != 0x7109871a) continue; // APK V2 scheme block
                // Walks the nested length-prefixed sequences: signers, then exactly one signer,
                // then signed data. It skips the digests and hashes the first certificate.
                using (var blockReader = new BinaryReader(new MemoryStream(entryValue))) { var signers = ReadLengthPrefixed(blockReader); using (var signersReader = new BinaryReader(new MemoryStream(signers))) { var signer = ReadLengthPrefixed(signersReader); if (signersReader.BaseStream.Position != signersReader.BaseStream.Length) throw new InvalidDataException(Localizer.GetMessage("Multiple APK signers unsupported")); using (var signerReader = new BinaryReader(new MemoryStream(signer))) using (var signedDataReader = new BinaryReader(new MemoryStream(ReadLengthPrefixed(signerReader)))) { ReadLengthPrefixed(signedDataReader); using (var certificatesReader = new BinaryReader(new MemoryStream(ReadLengthPrefixed(signedDataReader)))) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(ReadLengthPrefixed(certificatesReader))).Replace("-", ""); } } }
            }
        }
        // Reached when no pair has the v2 ID.
        throw new InvalidDataException(Localizer.GetMessage("APK v2 signature absent"));
    }
}
}
