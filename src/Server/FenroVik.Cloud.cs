/*
 * Runs the server side of a backup service. Stores enrol with a setup key and receive a random
 * access key. They then upload ZIP archives in resumable chunks, each checked against a SHA-256
 * hash and an embedded manifest before a receipt is written. Each store has a JSON state file
 * under root/stores and a customer folder under the configured data root, holding visible archives
 * plus a hidden metadata folder with receipts, upload records and partial files. Finished uploads
 * and client events feed a list of successful runs; Monitor compares that list with each store's
 * schedule to queue alert emails in root/outbox, which DeliverEmails later sends with retries. One
 * lock object guards these files within the process, and methods that create stores or change
 * layout also hold a RunLease on the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace FenroVik.Server {
    /// <summary>
    /// Public methods take the lock themselves, and private helpers that touch store files are
    /// reached from inside it, except during construction. C# locks are re-entrant, so locked
    /// methods can call Status, Backups, Load or ApplyRetention while already holding it.
    /// </summary>
    public sealed class ServerEngine
    {
        /// <summary>
        /// Name of the hidden subfolder inside each customer folder. It holds owner.json, receipts,
        /// upload records and partial uploads, keeping them apart from the visible .zip archives.
        /// </summary>
        private const string MetadataFolder = ".fenrovik";
        public readonly ServerConfig Config;
        private readonly string root;
        private readonly IMailTransport mail;
        /// <summary>
        /// Guards reads and writes of store, metadata and outbox files within this instance.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Last mail delivery error, reported by Status. DeliverEmails sets it on a failed send and
        /// clears it after an item goes through without error.
        /// </summary>
        private string mailWarning = "";
        public ServerEngine(string root, ServerConfig config, IMailTransport mail)
        {
            // The root is made absolute before SafeIO.NoLinks checks it, so later Path.Combine
            // results do not depend on the working directory.
            this.root = Path.GetFullPath(root);
            Config = config; Config.Validate(); this.mail = mail;
            SafeIO.NoLinks(this.root); Directory.CreateDirectory(root); Directory.CreateDirectory(Config.DataRoot); Directory.CreateDirectory(Path.Combine(root, "stores")); Directory.CreateDirectory(Path.Combine(root, "outbox"));
            // Every existing store is brought to the current folder layout at start-up, under the
            // run lease. A conflict that EnsureStoreLayout throws for in any store stops
            // construction.
            using (new RunLease(root))
                foreach (string file in Directory.GetFiles(Path.Combine(root, "stores"), "*.json"))
                    EnsureStoreLayout(SafeIO.Read<StoreState>(file));
        }
        /// <summary>
        /// Store IDs pass through SafeIO.Slug before they become file names under root/stores.
        /// </summary>
        private string StoreFile(string id) { return Path.Combine(root, "stores", SafeIO.Slug(id) + ".json"); }
        private void Save(StoreState state) { SafeIO.Write(StoreFile(state.Id), state); }
        public StoreState Load(string id)
        {
            string file = StoreFile(id);
            // A missing store answers 401 with the same text as a wrong key, so callers cannot
            // tell an unknown ID from a bad token.
            if (!File.Exists(file)) throw new ApiException(401, "Access denied.");
            return SafeIO.Read<StoreState>(file);
        }
        public Enrolment AddStore(string id, string name, string customer)
        {
            // Manual creation uses fixed defaults: keep 3 copies, time 01:00 in the server's local
            // zone, and no request hash. A null hash never equals the hash Enroll compares
            // against, so Enroll cannot treat this store as a repeated request.
            lock (sync) using (new RunLease(root)) return ProvisionStore(id, name, customer, null, 3, "01:00", TimeZoneInfo.Local.Id);
        }
        public StoreState Authenticate(string id, string authorization)
        {
            lock (sync)
            {
                StoreState state = Load(SafeIO.Slug(id));
                // Only a value starting with the exact, case-sensitive prefix "Bearer " yields a
                // token. Anything else becomes empty and fails the length test below.
                string token = (authorization ?? "").StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
                // The 32 to 512 character bound rejects short or oversized tokens before hashing;
                // keys from ProvisionStore are 44 Base64 characters. The hash comparison goes
                // through SafeIO.FixedEquals rather than string equality.
                if (token.Length < 32 || token.Length > 512 || !SafeIO.FixedEquals(SafeIO.HashText(token), state.TokenHash))
                    throw new ApiException(401, "Access denied.");
                return state;
            }
        }
        /// <summary>
        /// Finds the store by token alone, reading each store file in turn until a stored hash
        /// matches, so its cost grows with the number of stores.
        /// </summary>
        public StoreState AuthenticateToken(string authorization)
        {
            string token = (authorization ?? "").StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
            // The length check happens before the lock is taken and before any file is read.
            if (token.Length < 32 || token.Length > 512) throw new ApiException(401, "Access denied.");
            string hash = SafeIO.HashText(token);
            lock (sync)
                foreach (string file in Directory.GetFiles(Path.Combine(root, "stores"), "*.json"))
                {
                    StoreState state = SafeIO.Read<StoreState>(file);
                    if (SafeIO.FixedEquals(hash, state.TokenHash)) return state;
                }
            throw new ApiException(401, "Access denied.");
        }
        public CloudStatus Status(string id)
        {
            lock (sync)
            {
                StoreState state = Load(id);
                return new CloudStatus { Ready=true, MailReady=Config.MailReady, StoreId=id, ServerUtc=DateTime.UtcNow, Profile=state.Profile, KeepCount=state.KeepCount, MailWarning=mailWarning };
            }
        }
        public CloudStatus Configure(string id, ProfileRequest request, DateTime now)
        {
            if (request == null || request.Profile == null) throw new ApiException(400, "The store profile is required.");
            request.Profile.Validate();
            if (request.KeepCount < 1 || request.KeepCount > 10) throw new ApiException(400, "Keep 1 to 10 cloud copies.");
            // Enabling a profile means failure alerts must be deliverable, so it is refused with
            // 409 while server mail is not ready. Disabling stays allowed.
            if (request.Profile.Enabled && !Config.MailReady) throw new ApiException(409, "Configure server Gmail delivery before activating mandatory failure alerts.");
            lock (sync)
            {
                StoreState state = Load(id);
                // Turning monitoring on from off, or changing time, zone, weekdays or frequency,
                // counts as a schedule change.
                bool scheduleChanged = !state.Profile.Enabled || state.Profile.Time!=request.Profile.Time || state.Profile.TimeZoneId!=request.Profile.TimeZoneId || state.Profile.WeekDays!=request.Profile.WeekDays || state.Profile.Frequency!=request.Profile.Frequency;
            // ActivatedUtc moves to now only on such a change while enabled. Monitor skips due
            // times before it, so a new schedule never alerts for slots from before it, while
            // other edits keep earlier missed days alertable.
            if (request.Profile.Enabled) { if (scheduleChanged) state.ActivatedUtc=now; }
            // Status reloads the store from disk while the lock is still held, which works because
            // the lock is re-entrant.
            state.Profile=request.Profile; state.KeepCount=request.KeepCount; Save(state); return Status(id);
            }
        }
        public List<CloudBackup> Backups(string id)
        {
            lock (sync)
            {
                List<CloudBackup> receipts = new List<CloudBackup>();
                // Receipts are read from the hidden metadata folder, and SafeIO.RunId is applied
                // to each receipt ID before it builds an archive path.
                foreach (string file in Directory.GetFiles(MetadataDirectory(id), "*.receipt.json"))
                {
                    CloudBackup receipt = SafeIO.Read<CloudBackup>(file);
                    SafeIO.RunId(receipt.Id);
                    // A receipt whose archive has been removed, for example by ApplyRetention,
                    // stays on disk but is left out of the list.
                    if (File.Exists(ArchivePath(id, receipt.Id))) receipts.Add(receipt);
                }
                // Newest run first. Equal start times fall back to descending ordinal ID, so the
                // order is stable; ApplyRetention depends on this order when it picks which copies
                // to keep.
                return receipts.OrderByDescending(x => x.RunStartedUtc).ThenByDescending(x => x.Id, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Tells a client where to resume. A receipt means the run is complete and its data is
        /// returned; otherwise the offset is the current length of the partial file.
        /// </summary>
        public UploadState Offset(string id, string run)
        {
            lock (sync)
            {
                string receipt = ReceiptPath(id, run);
                if (File.Exists(receipt))
                {
                    CloudBackup done = SafeIO.Read<CloudBackup>(receipt);
                    return new UploadState { Offset = done.Length, Length = done.Length, Sha256 = done.Sha256, Name = done.Name, Complete = true, Receipt = done, RunStartedUtc = done.RunStartedUtc };
                }
                string metaPath = UploadPath(id, run);
                if (!File.Exists(metaPath)) throw new ApiException(404, "Upload not found.");
                UploadState state = SafeIO.Read<UploadState>(metaPath);
                string partial = PartialPath(id, run);
                SafeIO.NoLinks(partial);
                state.Offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                // Covers two half-finished states. If an archive is already at its final path, the
                // move happened but no receipt was written. If the partial file has full length,
                // the last chunk landed without finalisation. Both are finished here instead of
                // asking for more data.
                if (File.Exists(ArchivePath(id, run)) || state.Offset == state.Length) return FinalizeUpload(id, run, state);
                return state;
            }
        }
        /// <summary>
        /// Appends one chunk of a resumable upload. The first chunk, at offset 0, creates the
        /// upload record after quota and free-space checks. Later chunks must repeat the same
        /// length, hash, name and start time, and must start exactly at the current partial length.
        /// </summary>
        public UploadState Upload(string id, string run, long offset, long length, string hash, string name, DateTime started, Stream input, long contentLength)
        {
            SafeIO.RunId(run);
            // Each chunk carries 1 byte to 4 MiB and must end within the declared length. For
            // example, a 10 MiB archive is sent at offsets 0, 4 MiB and 8 MiB with bodies of 4, 4
            // and 2 MiB.
            if (length < 1 || length > Config.MaxArchiveBytes || offset < 0 || offset >= length || contentLength < 1 || contentLength > 4L * 1024 * 1024 || offset + contentLength > length) throw new ApiException(400, "Invalid upload length or position.");
            // Only 64 lower-case hex digits pass; upper-case hex is rejected rather than
            // normalised.
            if (hash == null || hash.Length != 64 || hash.Any(c => (c < 'a' || c > 'f') && (c < '0' || c > '9'))) throw new ApiException(400, "Invalid SHA-256 checksum.");
            if (!ValidZipName(name)) throw new ApiException(400, "Invalid archive name.");
            if (started.Kind!=DateTimeKind.Utc) started=started.ToUniversalTime();
            // The start time is cut to whole milliseconds, so a retried chunk's time compares
            // equal to the stored RunStartedUtc at the metadata check below.
            started=new DateTime(started.Ticks-(started.Ticks%TimeSpan.TicksPerMillisecond),DateTimeKind.Utc);
            // Allows up to ten minutes of POS clock lead and rejects runs that started more than
            // two years ago.
            if (started>DateTime.UtcNow.AddMinutes(10)||started<DateTime.UtcNow.AddYears(-2)) throw new ApiException(400,"Invalid backup time. Check the POS clock.");
        lock (sync)
            {
                // A run that already has a receipt is reported as complete instead of being
                // written again.
                if (File.Exists(ReceiptPath(id, run))) return Offset(id, run);
                string partial = PartialPath(id, run), metaPath = UploadPath(id, run);
                SafeIO.NoLinks(partial);
                UploadState state;
                if (File.Exists(metaPath))
                {
                    state = SafeIO.Read<UploadState>(metaPath);
                    // The same run ID with different metadata is treated as a conflict, not as a
                    // restart.
                    if (state.Length != length || state.Sha256 != hash || state.Name != name || state.RunStartedUtc != started) throw new ApiException(409, "An upload with this ID has different metadata.");
                }
                else
                {
                    // Without an upload record the client must begin at zero, because a mid-file
                    // chunk would have nothing to append to.
                    if (offset != 0) throw new ApiException(409, "Start a new upload at position zero.");
                    // The quota counts this store's visible .zip archives plus its in-progress
                    // .partial files. For example, with 9 GiB used and a 10 GiB quota, a new 2 GiB
                    // upload is refused with 507.
                    long used = Directory.GetFiles(StoreDirectory(id), "*.zip").Concat(Directory.GetFiles(MetadataDirectory(id), "*.partial")).Sum(x => new FileInfo(x).Length);
                    if (used + length > Config.StoreQuotaBytes) throw new ApiException(507, "Store cloud storage quota reached. Older verified copies have been kept.");
                    // A null result means free space could not be determined, and the check is
                    // skipped. Otherwise the archive plus 128 MiB of headroom must fit.
                    long? free = BackupEngine.AvailableBytes(Config.DataRoot);
                    if (free.HasValue && free.Value < length + 128L * 1024 * 1024) throw new ApiException(507, "Server storage is low. Existing backups have been kept.");
                    state = new UploadState { Length = length, Sha256 = hash, Name = name, RunStartedUtc = started };
                    // The upload record is written before any bytes, so later chunks and Offset
                    // can find it.
                    SafeIO.Write(metaPath, state);
                }
                long current = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                // The offset must equal the bytes already on disk. A client unsure whether its
                // earlier chunk landed gets 409 and re-queries Offset.
                if (current != offset) throw new ApiException(409, "Upload position changed. Query the current offset before retrying.");
                // FileShare.None keeps other handles out while the chunk is written.
                using (var file = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    file.Position = offset;
                    // Copies exactly contentLength bytes, and a stream that ends early throws
                    // instead of leaving a short chunk. Flush(true) asks for the data to reach the
                    // disk before the offset is reported. On any failure the catch cuts the file
                    // back to offset and rethrows, so the partial length only grows by whole
                    // chunks.
                    try { byte[] buffer = new byte[128 * 1024]; long remaining = contentLength; while (remaining > 0) { int n = input.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length)); if (n == 0) throw new EndOfStreamException("Upload interrupted."); file.Write(buffer, 0, n); remaining -= n; } file.Flush(true); }
                    catch { file.SetLength(offset); file.Flush(true); throw; }
                    state.Offset = file.Length;
                }
                // The last chunk triggers verification and finalisation in the same call.
                if (state.Offset == state.Length) return FinalizeUpload(id, run, state);
                return state;
            }
        }
        /// <summary>
        /// Turns a complete partial file into a stored archive. It checks length, SHA-256 and
        /// manifest, chooses a readable unique name, moves the file, writes the receipt, then runs
        /// side effects and retention. Each step can be repeated, so Offset can call it again after
        /// an interruption.
        /// </summary>
        private UploadState FinalizeUpload(string id, string run, UploadState state)
        {
            string partial = PartialPath(id, run), archive = ArchivePath(id, run);
            // After an interrupted move the data may already sit at the archive path, so that copy
            // is verified instead of the missing partial.
            string source = File.Exists(archive) ? archive : partial;
            SafeIO.NoLinks(source);
            if (!File.Exists(source) || new FileInfo(source).Length != state.Length) throw new ApiException(409, "Upload is incomplete.");
            // A hash mismatch deletes the partial and the upload record, so the client restarts at
            // offset 0 rather than resuming corrupt data.
            if (SafeIO.Hash(source, CancellationToken.None) != state.Sha256)
            {
                if (File.Exists(partial)) File.Delete(partial);
                if (File.Exists(UploadPath(id, run))) File.Delete(UploadPath(id, run));
                throw new ApiException(422, "The uploaded ZIP failed SHA-256 verification. Upload it again.");
            }
            // An archive without this run's manifest is dropped like a wrong checksum, so the run
            // can be sent again.
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(source))
                {
                    ZipArchiveEntry manifest = zip.GetEntry("FenroVik-Backup/manifest.xml");
                    // A missing manifest, or one over 32 MiB uncompressed, is rejected before any
                    // parsing.
                    if (manifest == null || manifest.Length > 32L * 1024 * 1024) throw new ApiException(422, "The uploaded file has no FenroVik backup manifest.");
                    // The manifest is parsed with DTDs prohibited, no XML resolver and a cap of 32
                    // MiB of characters.
                    using (Stream stream = manifest.Open())
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=32L * 1024 * 1024 }))
                    {
                        XElement doc = XDocument.Load(reader).Root;
                        // The root element's id attribute must equal the run ID being finalised.
                        if (doc == null || (string)doc.Attribute("id") != run) throw new ApiException(422, "The archive manifest belongs to a different backup.");
                    }
                }
            }
            catch (Exception e) when (e is ApiException || e is InvalidDataException || e is XmlException)
            {
                if (File.Exists(partial)) File.Delete(partial);
                if (File.Exists(UploadPath(id, run))) File.Delete(UploadPath(id, run));
                throw;
            }
            // The readable name is chosen once and saved in the upload record before the move. A
            // retry after an interruption then finds the same target through ArchivePath instead
            // of picking a new name.
            if (string.IsNullOrEmpty(state.StoredName))
            {
                state.StoredName=AvailableArchiveName(id,ReadableArchiveName(id,state.Name,state.RunStartedUtc));
                SafeIO.Write(UploadPath(id,run),state); archive=Path.Combine(StoreDirectory(id),state.StoredName);
            }
            // If the archive is already in place the move is skipped, so a repeated call does not
            // fail here.
            if (!File.Exists(archive)) File.Move(partial, archive);
            CloudBackup receipt = new CloudBackup { Id=run, Name=state.StoredName, StoredName=state.StoredName, Length=state.Length, Sha256=state.Sha256, RunStartedUtc=state.RunStartedUtc, ReceivedUtc=DateTime.UtcNow };
            // The receipt is written only after the archive exists under its final name. Its
            // presence is what Offset and Upload treat as completion.
            SafeIO.Write(ReceiptPath(id, run), receipt);
            state.Offset = state.Length; state.Complete = true; state.Receipt = receipt;
            // Side effects run before retention. A retention error is logged rather than thrown,
            // so an upload that passed verification still reports success.
            CompleteSideEffects(id, receipt); try { ApplyRetention(id); } catch(Exception e) { SafeIO.Log(root,"Cloud retention kept existing copies: "+e.Message); }
            return state;
        }
        /// <summary>
        /// Records the run as a cloud success once per run ID, drops runs older than 45 days, and
        /// queues the success email when enabled. The email key uses the local date of the run
        /// start, and Queue skips existing keys, so a store gets at most one success email per
        /// local day.
        /// </summary>
        private void CompleteSideEffects(string id, CloudBackup receipt)
        {
            StoreState state = Load(id);
            if (!state.SuccessfulRuns.Any(x => x.Id == receipt.Id))
            {
                state.SuccessfulRuns.Add(new SuccessfulRun { Id = receipt.Id, StartedUtc = receipt.RunStartedUtc, Cloud=true });
                // Monitor only looks at the last eight local days, so runs older than 45 days are
                // no longer needed for its checks.
                state.SuccessfulRuns = state.SuccessfulRuns.Where(x => x.StartedUtc >= DateTime.UtcNow.AddDays(-45)).ToList();
                Save(state);
            }
            if (state.Profile.DailySuccessEmail)
            {
                // The zone comes from the store profile, so the same UTC start can fall on
                // different local dates for stores in different zones.
                DateTime local = TimeZoneInfo.ConvertTimeFromUtc(receipt.RunStartedUtc, TimeZoneInfo.FindSystemTimeZoneById(state.Profile.TimeZoneId));
                string day = local.ToString("yyyy-MM-dd"); Queue(state, "success-" + day, "Cloud backup completed", state.Profile.StoreName + "'s backup was uploaded to FenroVik Cloud and its SHA-256 checksum was verified.\r\n\r\nArchive: " + receipt.Name + "\r\nSize: " + SafeIO.Size(receipt.Length) + "\r\nBackup started (UTC): " + receipt.RunStartedUtc.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nCloud verified (UTC): " + receipt.ReceivedUtc.ToString("yyyy-MM-dd HH:mm:ss"), receipt.ReceivedUtc);
            }
        }
        /// <summary>
        /// Replays side effects for receipts received in the last two days. Run IDs and email keys
        /// are deduplicated, so repeated calls add nothing new.
        /// </summary>
        public void Reconcile()
        {
            lock(sync)foreach(string file in Directory.GetFiles(Path.Combine(root,"stores"),"*.json")){ StoreState state=SafeIO.Read<StoreState>(file); foreach(CloudBackup receipt in Backups(state.Id).Where(x=>x.ReceivedUtc>DateTime.UtcNow.AddDays(-2))) CompleteSideEffects(state.Id,receipt);}        }

        /// <summary>
        /// Keeps the KeepCount newest archives and deletes the rest, but only after every kept
        /// archive still matches its receipt's length and SHA-256. For example, KeepCount 3 with 5
        /// backups verifies the newest 3 and then deletes the 2 oldest. One bad kept copy throws
        /// and deletes nothing.
        /// </summary>
        public void ApplyRetention(string id)
        {
            lock (sync)
            {
                StoreState state = Load(id);
                List<CloudBackup> backups = Backups(id);
                if (backups.Count <= state.KeepCount) return;
                foreach (CloudBackup keep in backups.Take(state.KeepCount))
                {
                    string archive = ArchivePath(id, keep.Id);
                    if (new FileInfo(archive).Length != keep.Length || SafeIO.Hash(archive, CancellationToken.None) != keep.Sha256) throw new InvalidDataException("A newer cloud backup failed verification; all older copies are kept.");
                }
                foreach (CloudBackup old in backups.Skip(state.KeepCount))
                {
                    string archive = ArchivePath(id, old.Id);
                    // Only the .zip is deleted. Its receipt remains, so Backups hides the run and
                    // Receipt answers 404.
                    SafeIO.NoLinks(archive); File.Delete(archive);
                }
            }
        }

        /// <summary>
        /// Both the receipt and the archive must exist; once retention removes an archive, the run
        /// counts as no longer retained.
        /// </summary>
        public CloudBackup Receipt(string id, string run)
        {
            lock (sync)
            {
                string receipt = ReceiptPath(id, run), archive = ArchivePath(id, run);
                SafeIO.NoLinks(archive);
                if (!File.Exists(receipt) || !File.Exists(archive)) throw new ApiException(404, "The backup is no longer retained.");
                return SafeIO.Read<CloudBackup>(receipt);
            }
        }

        public FileStream OpenArchive(string id, string run)
        {
            // Receipt is called first for its 404 check. The caller owns and must dispose the
            // returned stream, and FileShare.Read lets several downloads read the same archive.
            lock (sync) { Receipt(id, run); return new FileStream(ArchivePath(id, run), FileMode.Open, FileAccess.Read, FileShare.Read); }
        }

        /// <summary>
        /// Accepts client-reported events. A Failure queues an alert email. A LocalSuccess is
        /// recorded as a successful run only for stores without cloud backup, because for cloud
        /// stores Monitor counts only cloud runs.
        /// </summary>
        public void Event(string id, RunEvent item, DateTime now)
        {
            if (item == null) throw new ApiException(400, "Event is required.");
            SafeIO.RunId(item.RunId); SafeIO.RunId(item.EventId);
            if (item.Kind != "Failure" && item.Kind != "LocalSuccess") throw new ApiException(400, "Invalid event type.");
            // A null message is rejected too, with the same response as an overlong one.
            if (item.Message == null || item.Message.Length > 2000) throw new ApiException(400, "Event description is too long.");
            lock (sync)
            {
                StoreState state = Load(id);
                if (item.Kind == "Failure")
                {
                    DateTime local=TimeZoneInfo.ConvertTimeFromUtc(item.OccurredUtc.ToUniversalTime(),TimeZoneInfo.FindSystemTimeZoneById(state.Profile.TimeZoneId));
                    string day=local.ToString("yyyy-MM-dd");
                    // Monitor uses the same key format, failure-<local date>, for a missed
                    // schedule. A reported failure and a missed-backup alert for the same local
                    // day therefore share one outbox entry, and whichever is queued first is the
                    // one sent.
                    Queue(state, "failure-"+day,"Backup needs attention","FenroVik could not complete a backup for "+state.Profile.StoreName+".\r\n\r\n"+item.Message+"\r\n\r\nReported (UTC): "+item.OccurredUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")+"\r\nPrevious verified backups have been kept. Please check the POS, storage space and internet connection.",now);
                }
                else if (!state.Profile.CloudEnabled)
                {
                    // Recorded with Cloud=false, which Monitor ignores for cloud-enabled profiles.
                    if (!state.SuccessfulRuns.Any(x => x.Id == item.RunId)) state.SuccessfulRuns.Add(new SuccessfulRun { Id = item.RunId, StartedUtc = item.OccurredUtc.ToUniversalTime(), Cloud=false });
                    state.SuccessfulRuns = state.SuccessfulRuns.Where(x => x.StartedUtc >= now.AddDays(-45)).ToList();
                    Save(state);
                }
            }
        }
        public void TestEmails(string id, DateTime now)
        {
            if (!Config.MailReady) throw new ApiException(409, "Configure Gmail on the server first.");
            // Allows one test per minute per store through LastTestUtc. The random GUID key means
            // tests are never dropped as duplicates, unlike alerts.
            lock (sync) { StoreState state = Load(id); state.Profile.Validate(); if (state.LastTestUtc > now.AddMinutes(-1)) throw new ApiException(429, "Wait a minute before sending another test."); Queue(state, "test-" + Guid.NewGuid().ToString("N"), "Email delivery test", "This is a test of FenroVik Backup Utility email delivery for " + state.Profile.StoreName + ".\r\n\r\nFailure notices are mandatory and are sent separately to both configured recipients. Daily cloud success notices follow the optional setting.", now); state.LastTestUtc = now; Save(state); }
        }
        /// <summary>
        /// Writes one email to the outbox, keyed by store ID and key. An existing file with that
        /// name, delivered or not, makes this a no-op; that is how alerts and success notices are
        /// limited to one per key. The email goes to both the customer and company addresses.
        /// </summary>
        private void Queue(StoreState store, string key, string subject, string body, DateTime now)
        {
            store.Profile.Validate();
            string nonce = store.Id + "-" + key, path = Path.Combine(root, "outbox", nonce + ".json");
            SafeIO.NoLinks(path);
            if (File.Exists(path)) return;
            SafeIO.Write(path, new OutboxItem { Id = nonce, StoreId = store.Id, Subject = "[FenroVik] " + subject + " · " + store.Profile.StoreName,
                Body = body + "\r\n\r\nFenroVik Backup Utility\r\nwww.backup-vendor.example",
                Recipients=new List<string>{store.Profile.CustomerEmail,store.Profile.CompanyEmail}, CreatedUtc = now, NextAttemptUtc = now });
        }
        /// <summary>
        /// Checks each enabled store's schedule for the last eight local days, seven back plus
        /// today. It queues a missed-backup alert for each due slot that has passed its grace
        /// period without a matching successful run.
        /// </summary>
        public void Monitor(DateTime now)
        {
            lock (sync) foreach (string file in Directory.GetFiles(Path.Combine(root, "stores"), "*.json"))
            {
                StoreState state = SafeIO.Read<StoreState>(file);
                if (!state.Profile.Enabled) continue;
                StoreProfile profile=state.Profile; profile.Validate(); TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(profile.TimeZoneId);
                // Today is taken in the store's own zone, so day boundaries follow the store, not
                // the server.
                DateTime localNow = TimeZoneInfo.ConvertTimeFromUtc(now, tz).Date;
                for (int back = 7; back >= 0; back--)
                {
                    DateTime day = localNow.AddDays(-back);
                    if (!profile.RunsOn(day)) continue;
                    DateTime due = profile.DueUtc(day);
                    // Slots before ActivatedUtc belong to an older schedule and are skipped. Slots
                    // still inside GraceMinutes have not yet been missed.
                    if (due < state.ActivatedUtc || now < due.AddMinutes(profile.GraceMinutes)) continue;
                    // The window ends at the next calendar day's due time, whether or not that day
                    // is a run day.
                    DateTime next = profile.DueUtc(day.AddDays(1));
                    // A run counts for a slot if it started between five minutes before the due
                    // time and five minutes before the next due time. For example, with a daily
                    // 01:00 due time, a run at 00:56 counts for this slot and one at 00:54 counts
                    // for the previous one. Cloud-enabled profiles accept only cloud runs.
                    bool found = state.SuccessfulRuns.Any(x => x.StartedUtc >= due.AddMinutes(-5) && x.StartedUtc < next.AddMinutes(-5) && (!profile.CloudEnabled || x.Cloud));
                    // Later Monitor calls reuse the same failure key, so each missed day produces
                    // one alert.
                    if (!found) Queue(state, "failure-"+day.ToString("yyyy-MM-dd"), "Scheduled backup missed", "No "+(profile.CloudEnabled?"verified cloud backup":"completed local backup report")+" was received for "+profile.StoreName+" on "+day.ToString("yyyy-MM-dd")+".\r\n\r\nScheduled time: "+profile.Time+" ("+tz.DisplayName+")\r\nAlert delay: "+profile.GraceMinutes+" minutes\r\n\r\nThe POS may be offline, switched off, or unable to finish its backup. Please check it. Previous verified backups have been kept.", now);
                }
            }
        }
        /// <summary>
        /// Sends due outbox items with the mail calls made outside the lock. The lock is taken only
        /// to list, read and rewrite files, so a slow send does not hold up uploads.
        /// </summary>
        public void DeliverEmails(DateTime now)
        {
            if (!Config.MailReady) return;
            string[] paths; lock (sync) paths = Directory.GetFiles(Path.Combine(root, "outbox"), "*.json");
            foreach (string path in paths)
            {
                OutboxItem item; lock (sync) item = SafeIO.Read<OutboxItem>(path);
                // Items not yet due, or already sent to every recipient, are skipped; delivered
                // items remain in the outbox.
                if (item.NextAttemptUtc > now || item.Delivered.Count == item.Recipients.Count) continue;
                try
                {
                    foreach (string recipient in item.Recipients.Where(x => !item.Delivered.Contains(x)).ToList())
                    {
                        mail.Send(Config, recipient, item.Subject, item.Body);
                        // Each recipient is saved as delivered right after its send, so a later
                        // failure retries only those not yet reached.
                        lock (sync) { item.Delivered.Add(recipient); SafeIO.Write(path, item); }
                    }
                    // Only an item whose remaining sends all succeed clears the warning.
                    lock (sync) mailWarning = "";
                }
                catch (Exception e)
                {
                    // After the n-th failure the next attempt waits 2^n minutes, capped at 60: 2,
                    // 4, 8, 16, 32, then 60 from the sixth failure on. The stored error text is
                    // generic; only the log gets the exception type.
                    lock (sync) { item.Attempts++; item.NextAttemptUtc = now.AddMinutes(Math.Min(60, Math.Pow(2, Math.Min(item.Attempts, 6)))); item.LastError = "Email delivery failed. Check Gmail authentication and connectivity."; mailWarning = item.LastError; SafeIO.Write(path, item);
                    SafeIO.Log(root, item.LastError + " (" + e.GetType().Name + ")"); }
                }
            }
        }
        /// <summary>
        /// Counts outbox items that still have at least one undelivered recipient.
        /// </summary>
        public int PendingEmails() { lock(sync) return Directory.GetFiles(Path.Combine(root,"outbox"),"*.json").Select(SafeIO.Read<OutboxItem>).Count(x=>x.Delivered.Count<x.Recipients.Count); }
        /// <summary>
        /// Turns a folder name into a path directly under DataRoot. It rejects empty or dot names,
        /// names containing separators or invalid characters, and names ending in a dot or space.
        /// </summary>
        private string ChildDirectory(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name=="." || name==".." || Path.GetFileName(name)!=name || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || name.EndsWith(".") || name.EndsWith(" ")) throw new InvalidDataException("An invalid customer folder was found in the store settings.");
            string path=Path.GetFullPath(Path.Combine(Config.DataRoot,name));
            // The resolved parent must equal DataRoot, compared without case; otherwise it throws.
            if(!string.Equals(Path.GetDirectoryName(path),Config.DataRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Customer storage must remain inside the configured root.");
            SafeIO.NoLinks(path); return path;
        }
        /// <summary>
        /// A folder belongs to a store when its hidden owner.json names that store ID.
        /// </summary>
        private bool OwnedFolder(string path,string id)
        {
            string owner=Path.Combine(path,MetadataFolder,"owner.json"); return File.Exists(owner) && SafeIO.Read<FolderOwner>(owner).StoreId==id;
        }
        /// <summary>
        /// Picks a unique customer folder label from the store name. Attempt 0 uses the name alone,
        /// attempt 1 adds " (id)", and later attempts add " (id-2)", " (id-3)" and so on. For
        /// example, id shop1 named Corner Shop tries Corner Shop, Corner Shop (shop1), then Corner
        /// Shop (shop1-2). It throws after 100 tries.
        /// </summary>
        private string AllocateCustomerFolder(string id,string name,bool legacy)
        {
            string baseName=SafeIO.CustomerDirectoryName(name);
            // Other stores reserve their StorageFolder, or their ID when they have none yet,
            // because that is where their legacy data lives.
            List<StoreState> reserved=Directory.GetFiles(Path.Combine(root,"stores"),"*.json").Select(SafeIO.Read<StoreState>).Where(x=>x.Id!=id).ToList();
            for(int attempt=0; attempt<100; attempt++)
            {
                string suffix= attempt==0 ? "" : " ("+id+(attempt>1?"-"+attempt.ToString(CultureInfo.InvariantCulture):"")+")";
                // The name part is cut so the label stays within 80 characters, but at least one
                // character is kept. Trailing dots and spaces are trimmed because ChildDirectory
                // rejects them.
                string label=baseName.Substring(0,Math.Min(baseName.Length,Math.Max(1,80-suffix.Length))).TrimEnd(' ','.')+suffix;
                string candidate=ChildDirectory(label);
                if(reserved.Any(x=>string.Equals((x.StorageFolder??x.Id),label,StringComparison.OrdinalIgnoreCase))) continue;
                // A label is taken if the folder is absent, is already owned by this store, or,
                // for a legacy store, is exactly its old ID folder.
                if(!Directory.Exists(candidate) || OwnedFolder(candidate,id) || (legacy && string.Equals(label,id,StringComparison.OrdinalIgnoreCase))) return label;
            }
            throw new IOException("A unique customer folder could not be allocated.");
        }
        /// <summary>
        /// Walks the whole tree with an explicit stack, calling NoLinks on every entry and
        /// descending only into directories.
        /// </summary>
        private static void NoLinksInTree(string directory)
        {
            SafeIO.NoLinks(directory);
            if(!Directory.Exists(directory))return;
            Stack<string>stack=new Stack<string>(); stack.Push(directory);
            while(stack.Count>0){foreach(string item in Directory.GetFileSystemEntries(stack.Pop())){SafeIO.NoLinks(item); if(Directory.Exists(item))stack.Push(item);}}
        }
        /// <summary>
        /// Brings one store to the current layout, and each step is skipped or repeatable when
        /// already done. The order is: folder assignment, legacy folder move, metadata folder and
        /// owner check, moving metadata files out of the visible folder, then renaming old
        /// &lt;run&gt;.zip archives to readable names.
        /// </summary>
        private void EnsureStoreLayout(StoreState state)
        {
            SafeIO.Slug(state.Id);
            // A legacy store gets its folder now. LegacyFolderPending is saved at once, so a move
            // that does not complete is tried again on the next run.
            if(string.IsNullOrEmpty(state.StorageFolder)) { state.StorageFolder=AllocateCustomerFolder(state.Id,state.Profile.StoreName,true); state.LegacyFolderPending=Directory.Exists(ChildDirectory(state.Id)); Save(state); }
            string target=ChildDirectory(state.StorageFolder), legacy=ChildDirectory(state.Id);
            if(state.LegacyFolderPending && Directory.Exists(legacy) && !string.Equals(legacy,target,StringComparison.OrdinalIgnoreCase)){
                // If both the old and new folders exist, nothing is merged and the method throws.
                if(Directory.Exists(target)) throw new IOException("The destination customer folder already exists. Existing backup data was not overwritten: "+target);
                NoLinksInTree(legacy); Directory.Move(legacy,target);
            }
            Directory.CreateDirectory(target);
            string meta=Path.Combine(target,MetadataFolder); SafeIO.NoLinks(meta); Directory.CreateDirectory(meta);
            // Hiding the metadata folder is best effort; an IOException is ignored.
            try{File.SetAttributes(meta,File.GetAttributes(meta)|FileAttributes.Hidden);}catch(IOException){}
            // Ownership stops two stores from sharing a folder: an existing owner.json with
            // another store ID throws.
            string owner=Path.Combine(meta,"owner.json"); if(File.Exists(owner)&&SafeIO.Read<FolderOwner>(owner).StoreId!=state.Id)throw new InvalidDataException("Customer folder belongs to another store."); SafeIO.Write(owner,new FolderOwner{StoreId=state.Id});
            // Moves files named <32-hex GUID>.receipt.json, .upload.json or .partial from the
            // visible folder into the metadata folder. A duplicate with identical content is
            // removed, while differing content throws and both files stay.
            foreach(string oldPath in Directory.GetFiles(target)){string fileName=Path.GetFileName(oldPath);int split=fileName.IndexOf('.');Guid g;if(split<0||!Guid.TryParseExact(fileName.Substring(0,split),"N",out g))continue;string suffix=fileName.Substring(split);if(suffix!=".receipt.json"&&suffix!=".upload.json"&&suffix!=".partial")continue;string newPath=Path.Combine(meta,fileName);SafeIO.NoLinks(oldPath);SafeIO.NoLinks(newPath);if(File.Exists(newPath)){if(SafeIO.Hash(oldPath,CancellationToken.None)!=SafeIO.Hash(newPath,CancellationToken.None))throw new IOException("Conflicting backup metadata was kept for review.");File.Delete(oldPath);}else File.Move(oldPath,newPath);}
            // Each receipt must be named after its own ID. An old archive still called <run>.zip
            // is checked against the receipt's length and hash, and on a mismatch it is logged and
            // left in place.
            foreach(string receiptPath in Directory.GetFiles(meta,"*.receipt.json")){CloudBackup receipt=SafeIO.Read<CloudBackup>(receiptPath);SafeIO.RunId(receipt.Id);if(Path.GetFileName(receiptPath)!=receipt.Id+".receipt.json")throw new InvalidDataException("Backup receipt ID does not match its file.");string oldArchive=Path.Combine(target,receipt.Id+".zip");if(File.Exists(oldArchive)){SafeIO.NoLinks(oldArchive);if(new FileInfo(oldArchive).Length!=receipt.Length || SafeIO.Hash(oldArchive,CancellationToken.None)!=receipt.Sha256){SafeIO.Log(root,"Kept a legacy archive that failed migration verification: "+state.Id+"/"+receipt.Id);continue;}
                            // A receipt without StoredName gets a readable unique name, written
                            // back before the file moves so a later run reuses it.
                            if(string.IsNullOrEmpty(receipt.StoredName)){receipt.StoredName=AvailableArchiveName(state.Id,ReadableArchiveName(state.Id,receipt.Name,receipt.RunStartedUtc));receipt.Name=receipt.StoredName;SafeIO.Write(receiptPath,receipt);}
                            // If the readable name is already taken by a file with the receipt's
                            // hash, the old copy is dropped. Any other occupant throws rather than
                            // being overwritten.
                            if(!ValidZipName(receipt.StoredName))throw new InvalidDataException("The stored backup name is invalid.");string visibleArchive=Path.Combine(target,receipt.StoredName);SafeIO.NoLinks(visibleArchive);if(File.Exists(visibleArchive)){if(SafeIO.Hash(visibleArchive,CancellationToken.None)!=receipt.Sha256)throw new IOException("A conflicting archive was not overwritten: "+visibleArchive);File.Delete(oldArchive);}else File.Move(oldArchive,visibleArchive);}}
            if(state.LegacyFolderPending)
            {
                // Cleared only after every step above succeeds, so a throw leaves it set for the
                // next run.
                state.LegacyFolderPending=false; Save(state);
            }
        }
        /// <summary>
        /// Returns the store's customer folder, creating it if missing. For a store with no folder
        /// yet, layout migration runs first.
        /// </summary>
        private string StoreDirectory(string id)
        {
            StoreState state=Load(id);
            if(string.IsNullOrEmpty(state.StorageFolder)) EnsureStoreLayout(state);
            string dir=ChildDirectory(state.StorageFolder);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string CustomerDirectory(string id)
        {
            lock(sync) return StoreDirectory(id);
        }
        private string MetadataDirectory(string id)
        {
            // Metadata paths always live under the hidden folder of the store's own customer
            // folder, which is created on demand.
            string dir=Path.Combine(StoreDirectory(id),MetadataFolder); SafeIO.NoLinks(dir); Directory.CreateDirectory(dir); return dir;
        }
        private string ReceiptPath(string id, string run) { return Path.Combine(MetadataDirectory(id), SafeIO.RunId(run) + ".receipt.json"); }
        private string UploadPath(string id, string run) { return Path.Combine(MetadataDirectory(id), SafeIO.RunId(run) + ".upload.json"); }
        private string PartialPath(string id, string run) { return Path.Combine(MetadataDirectory(id), SafeIO.RunId(run) + ".partial"); }
        /// <summary>
        /// Finds a run's archive: the StoredName from the receipt, or from the upload record before
        /// a receipt exists. The legacy &lt;run&gt;.zip path is used when no stored name is
        /// recorded, or when the stored name has no file yet but the legacy file exists, as before
        /// EnsureStoreLayout migrates it.
        /// </summary>
        private string ArchivePath(string id, string run) {
            string stored=null; string receiptPath=ReceiptPath(id,run), uploadPath=UploadPath(id,run);
            if(File.Exists(receiptPath))stored=SafeIO.Read<CloudBackup>(receiptPath).StoredName; else if(File.Exists(uploadPath))stored=SafeIO.Read<UploadState>(uploadPath).StoredName;
            if(!string.IsNullOrEmpty(stored)){if(!ValidZipName(stored))throw new InvalidDataException("The stored archive name is invalid.");string custom=Path.Combine(StoreDirectory(id),stored);SafeIO.NoLinks(custom);if(File.Exists(custom)||!File.Exists(Path.Combine(StoreDirectory(id),run+".zip")))return custom;}
            string path = Path.Combine(StoreDirectory(id), SafeIO.RunId(run) + ".zip"); SafeIO.NoLinks(path); return path;
        }
        /// <summary>
        /// Accepts a plain .zip file name of up to 180 characters, with no control or invalid
        /// characters.
        /// </summary>
        private static bool ValidZipName(string name)
        {
            if(string.IsNullOrWhiteSpace(name)||name.Length>180||Path.GetFileName(name)!=name||!name.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)||name.Any(char.IsControl)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)return false;
            // Windows device names followed by a dot, such as CON.zip or nul.old.zip, are refused,
            // while CONSOLE.zip passes.
            return !Regex.IsMatch(name,@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\.",RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Keeps a client name that already ends in a two-two-four digit date, a two-two-two digit
        /// time and an optional _n before .zip. Otherwise it builds a name from the store-name
        /// label and the run start in the store's zone, formatted with invariant culture.
        /// </summary>
        private string ReadableArchiveName(string id,string supplied,DateTime started)
        {
            if(ValidZipName(supplied)&&Regex.IsMatch(supplied,@"_\d{2}-\d{2}-\d{4}_\d{2}-\d{2}-\d{2}(_\d+)?\.zip\z"))return supplied;
            StoreState state=Load(id); DateTime local=TimeZoneInfo.ConvertTimeFromUtc(started.ToUniversalTime(),TimeZoneInfo.FindSystemTimeZoneById(state.Profile.TimeZoneId));
            return BackupEngine.CustomerFileLabel(state.Profile.StoreName)+"_"+local.ToString("dd-MM-yyyy_HH-mm-ss",CultureInfo.InvariantCulture)+".zip";
        }
        /// <summary>
        /// Adds _2, _3 and so on to the stem until no file or folder has the name; for example, a
        /// taken Shop.zip becomes Shop_2.zip.
        /// </summary>
        private string AvailableArchiveName(string id,string requested)
        {
            if(!ValidZipName(requested))throw new InvalidDataException("Choose a valid backup filename.");
            string directory=StoreDirectory(id), stem=Path.GetFileNameWithoutExtension(requested), candidate=requested; int i=2;
            while(File.Exists(Path.Combine(directory,candidate))||Directory.Exists(Path.Combine(directory,candidate))) candidate=stem+"_"+(i++).ToString(CultureInfo.InvariantCulture)+".zip";
            return candidate;
        }
        public List<StoreState> Stores()
        {
            // Stores are sorted by display name for listings.
            lock(sync)return Directory.GetFiles(Path.Combine(root,"stores"),"*.json").Select(SafeIO.Read<StoreState>).OrderBy(x=>x.Profile.StoreName).ToList();
        }
        /// <summary>
        /// Writes the enrolment, including its plain access key, to
        /// root/enrolments/&lt;slug&gt;.cpbackup.
        /// </summary>
        public string ExportConnection(Enrolment enrolment)
        {
            string dir=Path.Combine(root,"enrolments"); SafeIO.NoLinks(dir); Directory.CreateDirectory(dir);
            string file=Path.Combine(dir,SafeIO.Slug(enrolment.StoreId)+".cpbackup");
            SafeIO.Write(file,enrolment); return file;
        }
        /// <summary>
        /// Disables monitoring without touching ActivatedUtc. Re-enabling through Configure counts
        /// as a schedule change, so days while paused are not alerted.
        /// </summary>
        public void PauseMonitoring(string id){lock(sync){StoreState state=Load(id);state.Profile.Enabled=false;Save(state);}}
        /// <summary>
        /// When server.json exists it is read on each call, so enrolment sees the current setup
        /// key, URL and mail state; otherwise the startup Config is used.
        /// </summary>
        private ServerConfig EnrollmentConfig()
        {
            string file=Path.Combine(root,"server.json");
            if(!File.Exists(file)) return Config;
            return SafeIO.Read<ServerConfig>(file);
        }
        /// <summary>
        /// Expects "Setup &lt;key&gt;", with a key of 32 to 512 characters whose hash matches
        /// SetupKeyHash. With no hash configured, every request is refused.
        /// </summary>
        private void AuthorizeSetup(string authorization)
        {
            ServerConfig config=EnrollmentConfig();
            string key=(authorization ?? "").StartsWith("Setup ", StringComparison.Ordinal) ? authorization.Substring(6) : "";
            if(string.IsNullOrEmpty(config.SetupKeyHash) || key.Length<32 || key.Length>512 || !SafeIO.FixedEquals(SafeIO.HashText(key),config.SetupKeyHash))
                throw new ApiException(401,"The setup key is invalid. Import the technician's current server setup profile.");
        }
        /// <summary>
        /// Lets an installer test a connection with the setup key. It writes a 16-byte GUID probe
        /// file into DataRoot, reads it back and compares, and deletes it in finally. An exception
        /// during the probe propagates after cleanup.
        /// </summary>
        public SetupConnectionResult CheckEnrollment(string authorization)
        {
            lock(sync)
            {
                AuthorizeSetup(authorization);
                ServerConfig config=EnrollmentConfig();
                bool writable=false;
                string probe=Path.Combine(Config.DataRoot,".connection-check-"+Guid.NewGuid().ToString("N")+".tmp");
                SafeIO.NoLinks(probe);
                try
                {
                    byte[] data=Guid.NewGuid().ToByteArray();
                    // CreateNew with a fresh GUID name fails rather than overwriting an existing
                    // file.
                    using(var file=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ file.Write(data,0,data.Length); file.Flush(true); }
                    writable=File.ReadAllBytes(probe).SequenceEqual(data);
                }
                finally { if(File.Exists(probe)) File.Delete(probe); }
                return new SetupConnectionResult{ Ready=config.MailReady && writable, MailReady=config.MailReady, StorageWritable=writable, CompanyEmail=config.CompanyEmail,
                    Message=config.MailReady?"Secure connection, setup authorization and storage read/write check passed.":"Server reachable. Finish the sending-account setup on the server." };
            }
        }
        /// <summary>
        /// Rebuilds a store's connection profile by unprotecting its stored access key; a store
        /// without a protected key cannot be exported again.
        /// </summary>
        private Enrolment ExistingConnection(StoreState state)
        {
            if(string.IsNullOrEmpty(state.ProtectedStoreKey)) throw new InvalidOperationException("This legacy store needs a replacement connection profile from Server Manager.");
            return new Enrolment{ Endpoint=EnrollmentConfig().PublicUrl.TrimEnd('/'), CertificateSha256=EnrollmentConfig().CertificateSha256, StoreId=state.Id, AccessKey=SafeIO.Unprotect(state.ProtectedStoreKey), StoreName=state.Profile.StoreName, CustomerEmail=state.Profile.CustomerEmail, CompanyEmail=state.Profile.CompanyEmail };
        }
        /// <summary>
        /// Creates a store with a new random key. Authentication uses only the key's hash, and a
        /// protected copy is kept so the profile can be exported again. An ID that already exists
        /// is refused.
        /// </summary>
        private Enrolment ProvisionStore(string id,string name,string customer,string requestHash,int keep,string time,string zone)
        {
            id=SafeIO.Slug(id);
            if(File.Exists(StoreFile(id))) throw new InvalidOperationException("This store ID already exists. Existing access keys are not replaced.");
            string key;
            // 32 random bytes give a 44-character Base64 key, inside the 32 to 512 range that
            // Authenticate accepts.
            using(RandomNumberGenerator rng=RandomNumberGenerator.Create()){ byte[] bytes=new byte[32]; rng.GetBytes(bytes); key=Convert.ToBase64String(bytes); }
            ServerConfig config=EnrollmentConfig();
            StoreState state=new StoreState{ Id=id, TokenHash=SafeIO.HashText(key), ProtectedStoreKey=SafeIO.Protect(key), EnrollmentRequestHash=requestHash, KeepCount=keep,
                Profile=new StoreProfile{ StoreName=name, CustomerEmail=SafeIO.Email(customer), CompanyEmail=config.CompanyEmail, Time=time, TimeZoneId=zone } };
            state.Profile.Validate();
            state.StorageFolder=AllocateCustomerFolder(id,name,false);
            // The store file is written before EnsureStoreLayout, because its helpers may reload
            // the store through Load.
            Save(state); EnsureStoreLayout(state);
            return ExistingConnection(state);
        }
        /// <summary>
        /// Registers a store from an installer request. The request ID is hashed and stored, so
        /// repeating the same request returns the existing connection instead of creating a second
        /// store. A repeat with another name or email gets 409.
        /// </summary>
        public Enrolment Enroll(string authorization, EnrollmentRequest request)
        {
            lock(sync) using(new RunLease(root))
            {
                AuthorizeSetup(authorization);
                if(request==null) throw new ApiException(400,"Customer setup is required.");
                request.RequestId=SafeIO.RunId(request.RequestId);
                request.CustomerName=(request.CustomerName??"").Trim();
                request.CustomerEmail=SafeIO.Email(request.CustomerEmail);
                // Called for its check of the name as a folder name; the result is not used.
                SafeIO.CustomerDirectoryName(request.CustomerName);
                if(request.KeepCount<1||request.KeepCount>10) throw new ApiException(400,"Keep between 1 and 10 backups.");
                if(!EnrollmentConfig().MailReady) throw new ApiException(409,"The server sending account is not configured.");
                string hash=SafeIO.HashText(request.RequestId);
                StoreState existing=Stores().FirstOrDefault(x=>x.EnrollmentRequestHash==hash);
                if(existing!=null)
                {
                    if(existing.Profile.StoreName!=request.CustomerName || existing.Profile.CustomerEmail!=request.CustomerEmail) throw new ApiException(409,"This installation request already belongs to another customer.");
                    return ExistingConnection(existing);
                }
                // Derives the store ID from the name: lower-cased, each run of characters outside
                // a-z and 0-9 turned into one hyphen, ends trimmed, at most 48 characters. For
                // example, Corner Café & Bar becomes corner-caf-bar, and a second store with that
                // name gets corner-caf-bar-2.
                string slug=Regex.Replace(request.CustomerName.ToLowerInvariant(),"[^a-z0-9]+","-").Trim('-');
                if(slug.Length==0) slug="customer";
                if(slug.Length>48) slug=slug.Substring(0,48).TrimEnd('-');
                string storeId=slug; int i=2;
                while(File.Exists(StoreFile(storeId))) storeId=slug+"-"+(i++).ToString(CultureInfo.InvariantCulture);
                Enrolment enrolment=ProvisionStore(storeId,request.CustomerName,request.CustomerEmail,hash,request.KeepCount,request.Time,request.TimeZoneId);
                // The connection file is also written to the server's enrolments folder.
                ExportConnection(enrolment);
                return enrolment;
            }
        }
        /// <summary>
        /// Builds the profile installers import: public URL, certificate hash and the unprotected
        /// setup key.
        /// </summary>
        public ClientSetupProfile ExportSetupProfile()
        {
            ServerConfig config=EnrollmentConfig();
            if(string.IsNullOrEmpty(config.ProtectedSetupKey)) throw new InvalidOperationException("Run the current server setup once to enable automatic client registration.");
            return new ClientSetupProfile{ Endpoint=config.PublicUrl.TrimEnd('/'), CertificateSha256=config.CertificateSha256, SetupKey=SafeIO.Unprotect(config.ProtectedSetupKey) };
        }
    }
}
