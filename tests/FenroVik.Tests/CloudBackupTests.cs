/*
 * Checks the upload path from a finished local run to the test server. It covers the ZIP's name
 * and contents, listing and downloading with checksum checks, retrying after the server was away,
 * resumable chunked uploads, the server's checks before filing an archive, and cloud retention.
 * Each test runs its own Cloud and takes client settings from Connect, so server state and stored
 * data belong to that test alone. LocalRun calls BackupEngine.Run instead of ClientOperations.Run,
 * which leaves the upload pending so a test can drive CloudClient or ServerEngine by hand.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenroVik;
using FenroVik.Server;
using Xunit;

namespace FenroVik.Tests
{
    public class CloudBackupTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>A verified local run that still waits for its upload, as Run saves it before uploading.</summary>
        static BackupResult LocalRun(ClientSettings settings)
        {
            // Going straight to the engine attempts no upload, so the status stays Local complete
            // even with cloud settings.
            BackupResult run = BackupEngine.Run(settings.Plan(), Kit.Root(settings), null, None);
            Assert.Equal("Local complete", run.Status);
            return run;
        }

        [Fact]
        public void RunWritesVerifiedZipAndUploadsIt()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop"); string root = Kit.Root(settings);
                BackupResult run = ClientOperations.Run(root, settings, null, None);
                Assert.Equal("Completed", run.Status);
                // The cloud file Id is the run Id, which is why a second upload of the same run
                // returns the same receipt.
                Assert.Equal(run.Id, run.CloudFileId);
                // The name is Store-, the store Id, a date with a four-digit year and a time to
                // the second.
                Assert.Matches(@"^Store-corner-shop_\d{2}-\d{2}-\d{4}_\d{2}-\d{2}-\d{2}\.zip$", Path.GetFileName(run.ArchivePath));
                Assert.Equal(settings.ArchiveDirectory(), Path.GetDirectoryName(run.ArchivePath));
                // Entries are sorted ordinally so the check does not depend on the order Run added
                // them.
                using (ZipArchive zip = ZipFile.OpenRead(run.ArchivePath))
                    Assert.Equal(new[] { "FenroVik-Backup/manifest.xml", "Shop/sales/day.csv", "Shop/till.db" }, zip.Entries.Select(x => x.FullName).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal("Completed", BackupEngine.History(root).Single().Status);
                // The server stores the same bytes under data, in a folder named Store plus the
                // store Id, using the client's file name.
                string stored = Path.Combine(cloud.Folder, "data", "Store corner-shop", Path.GetFileName(run.ArchivePath));
                Assert.Equal(File.ReadAllBytes(run.ArchivePath), File.ReadAllBytes(stored));
                // The store state must list this run as successful and held in the cloud.
                Assert.Contains(SafeIO.Read<StoreState>(Path.Combine(cloud.State, "stores", "corner-shop.json")).SuccessfulRuns, x => x.Id == run.Id && x.Cloud);
            }
        }

        [Fact]
        public void ListAndDownloadGiveTheVerifiedArchive()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                BackupResult run = ClientOperations.Run(Kit.Root(settings), settings, null, None);
                CloudClient client = new CloudClient(settings);
                CloudBackup backup = client.List(None).Single();
                Assert.Equal(run.Id, backup.Id);
                // The listed checksum is the SHA-256 that SafeIO.Hash computes over the local
                // archive.
                Assert.Equal(SafeIO.Hash(run.ArchivePath, None), backup.Sha256);
                string target = Path.Combine(Kit.Folder(), "copy.zip");
                client.Download(backup, target, null, None);
                Assert.Equal(File.ReadAllBytes(run.ArchivePath), File.ReadAllBytes(target));
                // Download leaves only the target file; no partial or temporary file remains
                // beside it.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
                // With an expected hash that cannot match, Download throws InvalidDataException
                // and does not leave bad.zip behind.
                backup.Sha256 = new string('0', 64);
                Assert.Throws<InvalidDataException>(() => client.Download(backup, Path.Combine(Path.GetDirectoryName(target), "bad.zip"), null, None));
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)));
            }
        }

        [Fact]
        public void RetryUploadsWhatWaitedForTheServer()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop"); string root = Kit.Root(settings);
                // The server is stopped before the run, so the upload fails and one notification
                // file is written under root.
                cloud.Stop();
                BackupResult run = ClientOperations.Run(root, settings, null, None);
                Assert.Equal("Local complete", run.Status);
                Assert.Contains("Cloud upload is pending", run.Message);
                Assert.Single(Directory.GetFiles(Path.Combine(root, "notifications")));
                cloud.Start();
                // After the restart, Retry uploads the one pending archive and reports the count.
                // History then moves to Completed and the notification file is removed.
                Assert.Equal("1 cloud upload(s) verified.", ClientOperations.Retry(root, settings, null, None));
                Assert.Equal("Completed", BackupEngine.History(root).Single().Status);
                Assert.Empty(Directory.GetFiles(Path.Combine(root, "notifications")));
                Assert.Single(cloud.Outbox());
            }
        }

        /// <summary>An interrupted upload resumes at the server's offset; other metadata, gaps and other servers are refused.</summary>
        [Fact]
        public void UploadResumesAndRefusesConflicts()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                // Five MiB of seeded random bytes barely compress, so the archive needs more than
                // one chunk in the upload below.
                byte[] noise = new byte[5 * 1024 * 1024]; new Random(1).NextBytes(noise);
                File.WriteAllBytes(Path.Combine(settings.Sources[0], "photo.bin"), noise);
                BackupResult run = LocalRun(settings);
                byte[] bytes = File.ReadAllBytes(run.ArchivePath); string hash = SafeIO.Hash(run.ArchivePath, None), name = Path.GetFileName(run.ArchivePath);
                ServerEngine engine = cloud.Engine();
                // Sends the first 100 bytes at offset 0; the server then reports offset 100.
                engine.Upload("corner-shop", run.Id, 0, bytes.Length, hash, name, run.Started, new MemoryStream(bytes, 0, 100), 100);
                Assert.Equal(100, engine.Offset("corner-shop", run.Id).Offset);
                // Continuing the same run with a different hash is a conflict (409).
                Assert.Equal(409, Assert.Throws<ApiException>(() => engine.Upload("corner-shop", run.Id, 100, bytes.Length, new string('a', 64), name, run.Started, new MemoryStream(bytes, 100, 10), 10)).Status);
                // Starting at 200 while the server holds 100 would leave a gap, which is also 409.
                Assert.Equal(409, Assert.Throws<ApiException>(() => engine.Upload("corner-shop", run.Id, 200, bytes.Length, hash, name, run.Started, new MemoryStream(bytes, 200, 10), 10)).Status);
                // An uppercase hash is refused as malformed (400), so hashes must be lowercase
                // hex.
                Assert.Equal(400, Assert.Throws<ApiException>(() => engine.Upload("corner-shop", run.Id, 100, bytes.Length, hash.ToUpperInvariant(), name, run.Started, new MemoryStream(bytes, 100, 10), 10)).Status);
                // The server goes away after the first chunk and is still away when the offset is rechecked.
                bool stopped = false;
                // The callback stops the server at the first Uploading message and restarts it
                // three seconds later. Upload must keep trying until the server returns, then
                // resume from the server's offset.
                CloudBackup receipt = new CloudClient(settings).Upload(run, text => { if (!stopped && text.StartsWith("Uploading")) { stopped = true; cloud.Stop(); Task.Delay(3000).ContinueWith(_ => cloud.Start()); } }, None);
                Assert.Equal(hash, receipt.Sha256);
                // Uploading an already filed run again returns the same Id instead of failing.
                Assert.Equal(receipt.Id, new CloudClient(settings).Upload(run, null, None).Id);
                // The same run under another store Id is refused with InvalidOperationException.
                settings.StoreId = "other-shop";
                Assert.Throws<InvalidOperationException>(() => new CloudClient(settings).Upload(run, null, None));
            }
        }

        /// <summary>The server files an archive only when its SHA-256 and its manifest's run ID match.</summary>
        [Fact]
        public void FinalizeRefusesWrongChecksumOrForeignManifest()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                BackupResult run = LocalRun(settings);
                byte[] bytes = File.ReadAllBytes(run.ArchivePath); string name = Path.GetFileName(run.ArchivePath);
                ServerEngine engine = cloud.Engine();
                // Sending the whole archive with a wrong hash fails with 422. The partial upload
                // is discarded, so Offset then gives 404.
                Assert.Equal(422, Assert.Throws<ApiException>(() => engine.Upload("corner-shop", run.Id, 0, bytes.Length, new string('b', 64), name, run.Started, new MemoryStream(bytes), bytes.Length)).Status);
                Assert.Equal(404, Assert.Throws<ApiException>(() => engine.Offset("corner-shop", run.Id)).Status);
                string foreign = Guid.NewGuid().ToString("N");
                // Here the hash is correct, but the manifest's run Id differs from the upload's
                // Id, which is also 422.
                Assert.Equal(422, Assert.Throws<ApiException>(() => engine.Upload("corner-shop", foreign, 0, bytes.Length, SafeIO.Hash(run.ArchivePath, None), name, run.Started, new MemoryStream(bytes), bytes.Length)).Status);
                Assert.Empty(engine.Backups("corner-shop"));
            }
        }

        [Fact]
        public void CloudRetentionKeepsTheNewestCopies()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop");
                CloudClient client = new CloudClient(settings);
                // A server keep count of 1 means each new upload removes the older copy.
                client.Configure(settings.Profile(), 1, None);
                BackupResult first = LocalRun(settings); client.Upload(first, null, None);
                // A short pause so the second run starts later and counts as the newer one.
                Thread.Sleep(20);
                BackupResult second = LocalRun(settings); client.Upload(second, null, None);
                Assert.Equal(second.Id, client.List(None).Single().Id);
                Assert.Single(Directory.GetFiles(Path.Combine(cloud.Folder, "data", "Store corner-shop"), "*.zip"));
                // The removed copy can no longer be downloaded; the request fails with
                // WebException.
                Assert.Throws<System.Net.WebException>(() => client.Download(new CloudBackup { Id = first.Id, Length = first.Bytes }, Path.Combine(Kit.Folder(), "old.zip"), null, None));
            }
        }
    }
}
