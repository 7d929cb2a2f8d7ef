/*
 * Runs client-side backup jobs, retries pending cloud uploads, saves settings and restores
 * archives, all through BackupEngine history records kept under a root folder. Run, Retry and
 * SaveSettings hold a RunLease on the root for their whole duration, so these steps do not overlap
 * with another leased operation on the same root. Before new work, Run and Retry first move old
 * local archives to the current archive folder and mark stale runs as failed. Email events are
 * stored as JSON files in root\notifications, one per run and kind. Each file is deleted only once
 * the server accepts it, so undelivered reports survive until a later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace FenroVik
{
    public static class ClientOperations
    {
        /// <summary>
        /// Migration and interrupted-run recovery happen before the new backup so history is
        /// consistent first. A failed or cancelled run returns right after its failure event is
        /// queued. Successful runs then upload or queue a local-success event, flush the event
        /// queue, and prune old copies.
        /// </summary>
        public static BackupResult Run(string root, ClientSettings settings, Action<string> progress, CancellationToken token)
        {
            settings.Validate(false, settings.CloudEnabled);
            using (RunLease lease = new RunLease(root))
            {
                MigrateLocalArchives(root, settings);
                RecoverInterrupted(root, settings);
                BackupResult result = BackupEngine.Run(settings.Plan(), root, progress, token);
                if (result.Status == "Failed" || result.Status == "Cancelled")
                {
                    QueueEvent(root, settings, result, "Failure", result.Message);
                    // CancellationToken.None is used so a cancelled run can still deliver its own
                    // failure report.
                    TryEvents(root, settings, progress, CancellationToken.None);
                    return result;
                }
                // UploadOne catches its own exceptions, so an upload failure never stops event
                // delivery or retention below.
                if (settings.CloudEnabled)
                    UploadOne(root, settings, result, progress, token);
                else
                    QueueEvent(root, settings, result, "LocalSuccess", result.Message);
                TryEvents(root, settings, progress, token);
                try
                {
                    List<string> pruned = BackupEngine.ApplyRetention(settings.Plan(), root);
                    // Retention problems are only logged; the names of pruned copies are appended
                    // to the message and the record is saved again.
                    if (pruned.Count > 0) { result.Message += " " + string.Join(" ", pruned); BackupEngine.SaveResult(result, root); }
                }
                catch (Exception ex) { SafeIO.Log(root, "Retention: " + ex.Message); }
                return result;
            }
        }

        /// <summary>
        /// Any exception from upload or marking downgrades the run to "Local complete", the status
        /// Retry later selects. The message distinguishes a cancelled token from other errors, and
        /// a Failure event is queued for that run.
        /// </summary>
        static void UploadOne(string root, ClientSettings settings, BackupResult result, Action<string> progress, CancellationToken token)
        {
            try
            {
                CloudClient client = new CloudClient(settings);
                CloudBackup uploaded = client.Upload(result, progress, token);
                BackupEngine.MarkUploaded(result, root, uploaded.Id);
            }
            catch (Exception ex)
            {
                result.Status = "Local complete";
                result.Message = "Local ZIP verified. Cloud upload is pending: " + (token.IsCancellationRequested ? "Upload cancelled." : ex.Message);
                BackupEngine.SaveResult(result, root);
                SafeIO.Log(root, "Cloud upload pending for " + result.Id + ": " + ex.GetType().Name);
                QueueEvent(root, settings, result, "Failure", result.Message);
            }
        }

        /// <summary>
        /// Only cloud-requested runs with a retained local copy and status "Local complete" are
        /// retried, oldest first. A run counts as done only if its status reads "Completed" after
        /// UploadOne. For example, with three candidates where two succeed, the result is "2 cloud
        /// upload(s) verified; 1 pending."
        /// </summary>
        public static string Retry(string root, ClientSettings settings, Action<string> progress, CancellationToken token)
        {
            using (RunLease lease = new RunLease(root))
            {
                MigrateLocalArchives(root, settings);
                RecoverInterrupted(root, settings);
                int done = 0, pending = 0;
                if (settings.CloudEnabled)
                    foreach (BackupResult run in BackupEngine.History(root).Where(x => x.CloudRequested && x.LocalRetained && x.Status == "Local complete").OrderBy(x => x.Started))
                    {
                        token.ThrowIfCancellationRequested();
                        UploadOne(root, settings, run, progress, token);
                        if (run.Status == "Completed") done++; else pending++;
                    }
                TryEvents(root, settings, progress, token);
                // Retention is skipped when no sources are configured.
                if (settings.Sources.Count > 0) BackupEngine.ApplyRetention(settings.Plan(), root);
                return done + " cloud upload(s) verified" + (pending > 0 ? "; " + pending + " pending." : ".");
            }
        }

        /// <summary>
        /// Moves archives of retained successful runs out of the Destination folder into
        /// ArchiveDirectory and repoints their records. Only archives sitting directly in that
        /// folder are affected, compared case-insensitively. The archive is verified before moving
        /// and the updated copy verified again before saving. An existing file at the target is
        /// never overwritten; an IOException is thrown.
        /// </summary>
        public static void MigrateLocalArchives(string root, ClientSettings settings)
        {
            string from = BackupEngine.FullPath(settings.Destination), to = settings.ArchiveDirectory();
            SafeIO.NoLinks(from); SafeIO.NoLinks(to);
            foreach (BackupResult old in BackupEngine.History(root).Where(x => x.LocalRetained && (x.Status == "Completed" || x.Status == "Local complete")))
            {
                if (!string.Equals(Path.GetDirectoryName(old.ArchivePath), from, StringComparison.OrdinalIgnoreCase)) continue;
                string target = Path.Combine(to, Path.GetFileName(old.ArchivePath));
                if (File.Exists(old.ArchivePath)) { BackupEngine.VerifyStoredArchive(old); Directory.CreateDirectory(to); SafeIO.NoLinks(target); if (File.Exists(target)) throw new IOException("A file already exists at the migrated backup path. It has not been overwritten: " + target); File.Move(old.ArchivePath, target); }
                else if (!File.Exists(target)) continue;
                BackupResult copy = old.Copy(); copy.ArchivePath = target;
                BackupEngine.VerifyStoredArchive(copy); BackupEngine.SaveResult(copy, root);
            }
        }

        /// <summary>
        /// Callers hold the RunLease, so any record still marked "Running" is treated as an
        /// interrupted run: it is marked failed and gets a Failure event.
        /// </summary>
        static void RecoverInterrupted(string root, ClientSettings settings)
        {
            foreach (BackupResult run in BackupEngine.History(root).Where(x => x.Status == "Running"))
            {
                run.Status = "Failed"; run.Finished = DateTime.UtcNow;
                run.Message = "The previous backup was interrupted before completion. Previous verified copies have been kept.";
                BackupEngine.SaveResult(run, root); QueueEvent(root, settings, run, "Failure", run.Message);
            }
        }

        /// <summary>
        /// The file name is run id plus kind, so a second event of the same kind for a run is
        /// dropped while the first is still queued. Messages are cut to 2000 characters, and the
        /// run start time is used as the occurrence time. Endpoint and store ID are stored so
        /// TryEvents only sends the event to the matching server. Errors are logged, not thrown.
        /// </summary>
        static void QueueEvent(string root, ClientSettings settings, BackupResult result, string kind, string message)
        {
            try
            {
                string folder = Path.Combine(root, "notifications"); Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, result.Id + "-" + kind + ".json");
                if (File.Exists(file)) return;
                SafeIO.Write(file, new DeliveryEvent
                {
                    Endpoint = settings.Endpoint, StoreId = settings.StoreId,
                    Event = new RunEvent { EventId = Guid.NewGuid().ToString("N"), RunId = result.Id, Kind = kind, Message = message.Length > 2000 ? message.Substring(0, 2000) : message, OccurredUtc = result.Started.ToUniversalTime() }
                });
            }
            catch (Exception ex) { SafeIO.Log(root, "Email event could not be queued: " + ex.Message); }
        }

        /// <summary>
        /// Events with an empty endpoint or store ID are sent to the current server; mismatched
        /// ones are left in place. A file is deleted only after SendEvent returns. The first
        /// exception, including cancellation, ends the loop, is logged, and leaves the remaining
        /// files for the next call.
        /// </summary>
        static void TryEvents(string root, ClientSettings settings, Action<string> progress, CancellationToken token)
        {
            string folder = Path.Combine(root, "notifications"); if (!Directory.Exists(folder) || string.IsNullOrWhiteSpace(settings.Endpoint)) return;
            try
            {
                CloudClient client = new CloudClient(settings);
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    token.ThrowIfCancellationRequested();
                    DeliveryEvent delivery = SafeIO.Read<DeliveryEvent>(file);
                    if (!string.IsNullOrEmpty(delivery.Endpoint) && delivery.Endpoint != settings.Endpoint) continue;
                    if (!string.IsNullOrEmpty(delivery.StoreId) && delivery.StoreId != settings.StoreId) continue;
                    client.SendEvent(delivery.Event, token); SafeIO.NoLinks(file); File.Delete(file);
                }
            }
            catch (Exception ex) { SafeIO.Log(root, "Email report queued until server is available: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Applies settings in stages: configure the server with the profile disabled, check that
        /// mail is ready, update Windows tasks, save settings.json, then configure the server again
        /// with the profile as returned by Profile(). The stage name is tracked so a failure
        /// reports which step broke. Rollback runs in reverse order, and each rollback error is
        /// appended to the message.
        /// </summary>
        public static void SaveSettings(string root, ClientSettings settings)
        {
            settings.Validate(true, settings.CloudEnabled || settings.ScheduleEnabled);
            using (RunLease lease = new RunLease(root))
            {
                ClientSettings previous = ClientSettings.Load(root);
                // Decides the settings rollback: restore the previous file, or delete a file that
                // did not exist before.
                bool hadSettings = File.Exists(Path.Combine(root, "settings.json"));
                // While a schedule is active, its server and store ID must stay fixed.
                if (previous.ScheduleEnabled && (previous.Endpoint != settings.Endpoint || previous.StoreId != settings.StoreId))
                    throw new InvalidOperationException("Pause and save the existing schedule before changing its cloud server or store ID.");
                Dictionary<string, string> previousTasks = null; bool cloudChanged = false;
                string stage = "Checking the cloud connection and alert settings";
                try
                {
                    if (settings.ScheduleEnabled || !string.IsNullOrEmpty(settings.Endpoint))
                    {
                        CloudClient client = new CloudClient(settings);
                        StoreProfile profile = settings.Profile(); profile.Enabled = false;
                        CloudStatus status = client.Configure(profile, settings.CloudKeepCount, CancellationToken.None); cloudChanged = true;
                        if (settings.ScheduleEnabled && !status.MailReady)
                            throw new InvalidOperationException("Configure Gmail on the server before enabling scheduled protection. Failure emails are mandatory.");
                    }
                    if (settings.ScheduleEnabled || previous.ScheduleEnabled)
                    {
                        stage = "Reading the current Windows scheduled tasks";
                        // The captured tasks are what Restore uses if a later stage fails.
                        previousTasks = WindowsTasks.Capture();
                        if (settings.ScheduleEnabled)
                        {
                            stage = "Installing the backup agent";
                            string worker = WindowsTasks.InstallWorker(root);
                            stage = "Registering and checking the Windows scheduled tasks";
                            WindowsTasks.Register(settings, worker);
                        }
                        else { stage = "Removing the Windows scheduled tasks"; WindowsTasks.Remove(); }
                    }
                    stage = "Saving local backup settings";
                    settings.Save(root);
                    stage = "Enabling missed-backup monitoring on the server";
                    if (settings.ScheduleEnabled) new CloudClient(settings).Configure(settings.Profile(), settings.CloudKeepCount, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    List<string> rollback = new List<string>();
                    if (previousTasks != null) { try { WindowsTasks.Restore(previousTasks); } catch (Exception scheduleEx) { rollback.Add("Windows schedule rollback needs attention: " + scheduleEx.Message); } }
                    try { if (hadSettings) previous.Save(root); else { string path = Path.Combine(root, "settings.json"); if (File.Exists(path)) File.Delete(path); } } catch (Exception fileEx) { rollback.Add("Settings rollback needs attention: " + fileEx.Message); }
                    // Cloud rollback runs only once the first Configure has succeeded. With prior
                    // settings, the previous profile and keep count go back to the previous
                    // endpoint when it is set; otherwise the new profile is resent with Enabled
                    // false.
                    if (cloudChanged) try
                        {
                            StoreProfile profile = previous.Profile();
                            if (!hadSettings) profile = settings.Profile();
                            if (!hadSettings) profile.Enabled = false;
                            ClientSettings recipient = hadSettings && !string.IsNullOrWhiteSpace(previous.Endpoint) ? previous : settings;
                            new CloudClient(recipient).Configure(profile, hadSettings ? previous.CloudKeepCount : settings.CloudKeepCount, CancellationToken.None);
                        }
                        catch (Exception cloudEx) { rollback.Add("Server monitoring may need to be resaved: " + cloudEx.Message); }
                    throw new InvalidOperationException(stage + " failed. " + ex.Message + (rollback.Count > 0 ? " " + string.Join(" ", rollback) : ""), ex);
                }
            }
        }

        /// <summary>
        /// The archive is verified and every entry name checked before anything is written, so a
        /// bad ZIP leaves no partial folder. The destination is "CP-Recovery-" plus the first eight
        /// characters of the run id and must not already exist.
        /// </summary>
        public static string Restore(BackupResult run, string parent, Action<string> progress, CancellationToken token)
        {
            BackupEngine.VerifyStoredArchive(run);
            parent = BackupEngine.FullPath(parent);
            SafeIO.NoLinks(parent);
            string destination = Path.Combine(parent, "CP-Recovery-" + run.Id.Substring(0, 8));
            if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Choose an unused recovery folder.");
            using (ZipArchive zip = ZipFile.OpenRead(run.ArchivePath))
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = entry.FullName.TrimEnd('/');
                    // Rejects empty names, backslashes, colons, "." or ".." segments, empty
                    // segments and invalid characters. For example, "a/../b" and "a//b" fail, and
                    // "Docs/" clashes with "docs" because trailing slashes are trimmed and the set
                    // ignores case.
                    if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.Contains(":") || name.Split('/').Any(x => x == "." || x == ".." || x.Length == 0 || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || !seen.Add(name))
                        throw new InvalidDataException("The ZIP contains an unsafe or duplicate recovery path.");
                    string full = Path.GetFullPath(Path.Combine(destination, name.Replace('/', '\\')));
                    if (!SafeIO.IsUnder(full, destination)) throw new InvalidDataException("The ZIP contains a path outside the recovery folder.");
                    // Limits follow the classic Windows path length of 260 and directory length of
                    // 248.
                    if (full.Length >= 260 || Path.GetDirectoryName(full).Length >= 248) throw new IOException("A recovery path is too long for this Windows setup. Choose a shorter parent folder, such as C:\\Recovery.");
                }
                // Needs the total uncompressed size plus a 16 MiB margin, so 100 MiB of entries
                // requires 116 MiB free. When AvailableBytes returns no value, the check is
                // skipped.
                long bytes = zip.Entries.Sum(x => x.Length);
                long? available = BackupEngine.AvailableBytes(parent);
                if (available.HasValue && available.Value < bytes + 16L * 1024 * 1024)
                    throw new IOException("There is not enough free space to extract this recovery copy.");
                Directory.CreateDirectory(destination);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    string output = Path.Combine(destination, entry.FullName.Replace('/', '\\')); SafeIO.NoLinks(output);
                    // Entries ending in "/" are directories and only create folders.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(output);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        if (progress != null) progress("Recovering " + entry.FullName);
                        using (Stream input = entry.Open())
                        using (FileStream file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] dataBuffer = new byte[1024 * 1024]; int dataRead;
                            while ((dataRead = input.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                file.Write(dataBuffer, 0, dataRead);
                            }
                            // Flush(true) also flushes the file to disk before the next entry.
                            file.Flush(true);
                        }
                    }
                }
            }
            return destination;
        }
    }
}
