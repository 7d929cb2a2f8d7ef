using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace FenroVik
{
    /// <summary>
    /// Writes and verifies the local ZIP backups and keeps their run records under
    /// root\history, one JSON file per run.
    /// </summary>
    public static class BackupEngine
    {
        const string ManifestEntry = "FenroVik-Backup/manifest.xml";

        public static string FullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a folder.");
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim()));
            // A trailing separator is dropped, except on a drive root, so equal folders compare
            // equal.
            return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd('\\', '/') : full;
        }

        /// <summary>Free bytes on the volume that holds path, or null when it cannot be read.</summary>
        public static long? AvailableBytes(string path)
        {
            try { return new DriveInfo(Path.GetPathRoot(FullPath(path))).AvailableFreeSpace; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A plan needs at least one source, each with its own name, and a backup folder outside
        /// every source. existing also requires every source to be there now.
        /// </summary>
        public static void Validate(BackupPlan plan, bool existing)
        {
            if (plan.Sources == null || plan.Sources.Count == 0) throw new ArgumentException("Use Add files or Add folder to choose what the backup will include.");
            string destination = FullPath(plan.Destination);
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string source in plan.Sources.Select(FullPath))
            {
                if (!names.Add(Path.GetFileName(source))) throw new ArgumentException("Two sources share the name " + Path.GetFileName(source) + ". Rename one or choose their parent folder.");
                if (SafeIO.IsUnder(destination, source)) throw new ArgumentException("Choose a backup folder outside the files being backed up: " + source);
                if (existing && !File.Exists(source) && !Directory.Exists(source)) throw new FileNotFoundException("A backup source is missing: " + source);
            }
            if (plan.KeepCount < 1 || plan.KeepCount > 10) throw new ArgumentException("Keep between 1 and 10 backups.");
            StoreProfile.ValidateSchedule(plan.Time, plan.Frequency, plan.WeekDays);
        }

        public static void AtomicXml(string path, XDocument doc)
        {
            SafeIO.Replace(FullPath(path), output => doc.Save(output));
        }

        public static XDocument ReadXml(string path)
        {
            SafeIO.NoLinks(path);
            using (Stream stream = File.OpenRead(path)) return ReadXml(stream);
        }

        /// <summary>DTDs are prohibited and no outside resource is resolved.</summary>
        static XDocument ReadXml(Stream stream)
        {
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) return XDocument.Load(reader);
        }

        /// <summary>
        /// The store name as it may stand in a file name: letters and digits, with every other
        /// run of characters made one hyphen. "Joe's Café #1" gives "Joe-s-Café-1".
        /// </summary>
        public static string CustomerFileLabel(string name)
        {
            StringBuilder label = new StringBuilder();
            foreach (char c in name ?? "")
                if (char.IsLetterOrDigit(c)) label.Append(c);
                else if (label.Length > 0 && label[label.Length - 1] != '-') label.Append('-');
            string text = label.ToString().Trim('-');
            if (text.Length > 60) text = text.Substring(0, 60).TrimEnd('-');
            return text.Length == 0 ? "Backup" : text;
        }

        static string HistoryDirectory(string root) { return Path.Combine(root, "history"); }

        public static void SaveResult(BackupResult result, string root)
        {
            SafeIO.Write(Path.Combine(HistoryDirectory(root), SafeIO.RunId(result.Id) + ".json"), result);
        }

        public static List<BackupResult> History(string root)
        {
            string folder = HistoryDirectory(root);
            if (!Directory.Exists(folder)) return new List<BackupResult>();
            return Directory.GetFiles(folder, "*.json").Select(SafeIO.Read<BackupResult>).OrderBy(x => x.Started).ToList();
        }

        public static void MarkUploaded(BackupResult result, string root, string cloudId)
        {
            result.Status = "Completed"; result.CloudFileId = cloudId; result.Finished = DateTime.UtcNow;
            result.Message = "Local ZIP and cloud copy verified: " + Path.GetFileName(result.ArchivePath) + " (" + SafeIO.Size(result.Bytes) + ").";
            SaveResult(result, root);
        }

        /// <summary>
        /// Writes one ZIP of every source plus a manifest of each file's length and SHA-256, then
        /// verifies it. The run is saved as "Running" before any work and never throws: a fault
        /// gives "Failed", a cancel "Cancelled", both with the message, and no partial ZIP is
        /// left. A run that also goes to the cloud ends "Local complete" until MarkUploaded.
        /// </summary>
        public static BackupResult Run(BackupPlan plan, string root, Action<string> progress, CancellationToken token)
        {
            BackupResult result = new BackupResult { Started = DateTime.UtcNow, CloudRequested = plan.CloudEnabled, CloudEndpoint = plan.CloudEndpoint, CloudStoreId = plan.CloudStoreId };
            SaveResult(result, root);
            string partial = null;
            try
            {
                Validate(plan, true);
                string destination = FullPath(plan.Destination); SafeIO.NoLinks(destination); Directory.CreateDirectory(destination);
                // The archive is named after the store and the local start time. A clash adds _2,
                // _3 and so on before .zip.
                result.ArchiveCustomer = plan.ClientName; result.NamedAt = DateTimeOffset.Now; result.NameFormat = 1; result.NameSequence = 1;
                string stem = CustomerFileLabel(plan.ClientName) + "_" + result.NamedAt.ToString("dd-MM-yyyy_HH-mm-ss", CultureInfo.InvariantCulture);
                while (File.Exists(Path.Combine(destination, ArchiveName(stem, result.NameSequence)))) result.NameSequence++;
                string archive = Path.Combine(destination, ArchiveName(stem, result.NameSequence));
                partial = archive + "." + result.Id + ".partial";
                XElement manifest = new XElement("Backup", new XAttribute("id", result.Id), new XAttribute("version", "1"), new XAttribute("client", plan.ClientName ?? ""), new XAttribute("startedUtc", result.Started.ToString("o", CultureInfo.InvariantCulture)));
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    {
                        foreach (string source in plan.Sources.Select(FullPath))
                        {
                            string parent = Path.GetDirectoryName(source);
                            foreach (string item in Entries(source))
                            {
                                token.ThrowIfCancellationRequested();
                                string name = item.Substring(parent.Length).TrimStart('\\', '/').Replace('\\', '/');
                                if (Directory.Exists(item)) { zip.CreateEntry(name + "/"); continue; }
                                if (progress != null) progress("Adding " + name);
                                manifest.Add(AddFile(zip, item, name, token));
                                result.FileCount++;
                            }
                        }
                        using (Stream stream = zip.CreateEntry(ManifestEntry).Open()) new XDocument(manifest).Save(stream);
                    }
                    output.Flush(true);
                }
                File.Move(partial, archive);
                result.ArchivePath = archive; result.Bytes = new FileInfo(archive).Length; result.LocalRetained = true;
                if (progress != null) progress("Verifying " + Path.GetFileName(archive));
                VerifyStoredArchive(result, token);
                result.Status = plan.CloudEnabled ? "Local complete" : "Completed";
                result.Message = "Local ZIP verified: " + Path.GetFileName(archive) + " (" + result.FileCount + " files, " + SafeIO.Size(result.Bytes) + ").";
            }
            catch (OperationCanceledException) { result.Status = "Cancelled"; result.Message = "The backup was cancelled. Previous verified copies have been kept."; }
            catch (Exception ex) { result.Status = "Failed"; result.Message = "The backup could not be completed. Previous verified copies have been kept. " + ex.Message; }
            finally { if (partial != null && File.Exists(partial)) File.Delete(partial); }
            if (result.Status == "Failed" || result.Status == "Cancelled") { result.LocalRetained = false; if (File.Exists(result.ArchivePath)) File.Delete(result.ArchivePath); }
            result.Finished = DateTime.UtcNow;
            SaveResult(result, root);
            return result;
        }

        static string ArchiveName(string stem, int sequence)
        {
            return stem + (sequence > 1 ? "_" + sequence.ToString(CultureInfo.InvariantCulture) : "") + ".zip";
        }

        /// <summary>
        /// The source itself, then every file and folder below it. Links and junctions are
        /// skipped, so a backup never leaves its sources or loops.
        /// </summary>
        static IEnumerable<string> Entries(string source)
        {
            SafeIO.NoLinks(source);
            if (File.Exists(source)) { yield return source; yield break; }
            Stack<string> pending = new Stack<string>(); pending.Push(source);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                string[] children = Directory.GetFileSystemEntries(current);
                if (children.Length == 0) yield return current;
                foreach (string child in children.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue;
                    if (Directory.Exists(child)) pending.Push(child); else yield return child;
                }
            }
        }

        static XElement AddFile(ZipArchive zip, string path, string name, CancellationToken token)
        {
            long length = 0;
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan))
            using (Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open())
            {
                byte[] buffer = new byte[1024 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0); entry.Write(buffer, 0, read); length += read;
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return new XElement("File", new XAttribute("path", name), new XAttribute("length", length), new XAttribute("sha256", SafeIO.Hex(sha.Hash)));
            }
        }

        /// <summary>
        /// Checks a stored ZIP against its manifest: the manifest must carry this run's ID, and
        /// every file it lists must be in the ZIP with the same length and SHA-256.
        /// </summary>
        public static void VerifyStoredArchive(BackupResult run, CancellationToken token = default(CancellationToken))
        {
            SafeIO.NoLinks(run.ArchivePath);
            if (!File.Exists(run.ArchivePath)) throw new FileNotFoundException("The local backup ZIP is missing: " + run.ArchivePath);
            using (ZipArchive zip = ZipFile.OpenRead(run.ArchivePath))
            {
                ZipArchiveEntry entry = zip.GetEntry(ManifestEntry);
                if (entry == null) throw new InvalidDataException("The backup ZIP has no FenroVik manifest.");
                XElement manifest;
                using (Stream stream = entry.Open()) manifest = ReadXml(stream).Root;
                if (manifest == null || (string)manifest.Attribute("id") != run.Id) throw new InvalidDataException("The backup ZIP belongs to a different backup run.");
                foreach (XElement file in manifest.Elements("File"))
                {
                    token.ThrowIfCancellationRequested();
                    ZipArchiveEntry stored = zip.GetEntry((string)file.Attribute("path"));
                    if (stored == null || stored.Length != (long)file.Attribute("length")) throw new InvalidDataException("The backup ZIP is missing or has changed: " + (string)file.Attribute("path"));
                    using (SHA256 sha = SHA256.Create())
                    using (Stream data = stored.Open())
                        if (SafeIO.Hex(sha.ComputeHash(data)) != (string)file.Attribute("sha256")) throw new InvalidDataException("The backup ZIP failed its checksum: " + (string)file.Attribute("path"));
                }
            }
        }

        /// <summary>
        /// Keeps the plan's KeepCount newest archives in its folder. They are verified before
        /// any older one is deleted, and an archive still waiting for its upload is never
        /// deleted. Returns one line per removal.
        /// </summary>
        public static List<string> ApplyRetention(BackupPlan plan, string root)
        {
            string folder = FullPath(plan.Destination);
            List<BackupResult> runs = History(root).Where(x => x.LocalRetained && (x.Status == "Completed" || x.Status == "Local complete") && string.Equals(Path.GetDirectoryName(x.ArchivePath), folder, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Started).ToList();
            List<string> removed = new List<string>();
            if (runs.Count <= plan.KeepCount) return removed;
            foreach (BackupResult keep in runs.Take(plan.KeepCount)) VerifyStoredArchive(keep);
            foreach (BackupResult old in runs.Skip(plan.KeepCount))
            {
                if (old.CloudRequested && old.Status == "Local complete") continue;
                SafeIO.NoLinks(old.ArchivePath);
                if (File.Exists(old.ArchivePath)) File.Delete(old.ArchivePath);
                old.LocalRetained = false; SaveResult(old, root);
                removed.Add("Removed older local backup " + Path.GetFileName(old.ArchivePath) + ".");
            }
            return removed;
        }
    }
}
