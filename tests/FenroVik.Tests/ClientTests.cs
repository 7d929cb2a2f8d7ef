/*
 * Exercises the client side end to end: saving settings against a test server, running and
 * restoring local backups, pruning old archives, refusing plans a run cannot carry out, and
 * building the Windows task XML. Most tests start from Local, which puts one source folder and a
 * Backups destination inside a fresh temporary folder, so a run writes only there. Tests that need
 * a server open a Cloud in a using block and take their settings from Connect, so the server is
 * disposed even when an assertion fails. The folder from Kit.Root is the one that Run,
 * SaveSettings, ClientSettings.Load and BackupEngine.History all read and write for one settings
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using FenroVik;
using Xunit;

namespace FenroVik.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The tests never cancel, so every call gets this token.
        /// </summary>
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>Settings for a client that keeps its backups locally only.</summary>
        static ClientSettings Local()
        {
            // CloudEnabled is off, so a run finishes with status Completed without contacting any
            // server, as RestoreExtractsTheVerifiedArchiveOnce checks.
            string root = Kit.Folder();
            // The destination sits beside the source, not inside it, because a destination inside
            // a source is refused.
            return new ClientSettings { CloudEnabled = false, StoreName = "Corner Shop", Sources = new List<string> { Kit.Source(root) }, Destination = Path.Combine(root, "Backups") };
        }

        /// <summary>
        /// SaveSettings both writes settings.json under root and sends the keep count and time to
        /// the server, so the test checks both the reloaded file and the server status.
        /// </summary>
        [Fact]
        public void SaveSettingsStoresThemAndConfiguresTheServer()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop"); string root = Kit.Root(settings);
                settings.CloudKeepCount = 4; settings.Time = "03:15";
                ClientOperations.SaveSettings(root, settings);
                ClientSettings saved = ClientSettings.Load(root);
                Assert.Equal("03:15", saved.Time);
                Assert.True(saved.AllowLoopbackHttp);
                // The loopback flag and the access key must survive the save and load round trip
                // unchanged.
                Assert.Equal(settings.AccessKey(), saved.AccessKey());
                // Status reads back from the server what SaveSettings sent: keep count 4 and time
                // 03:15. Enabled stays false because the schedule is not switched on in this test.
                CloudStatus status = new CloudClient(saved).Status(None);
                Assert.Equal(4, status.KeepCount);
                Assert.Equal("03:15", status.Profile.Time);
                Assert.False(status.Profile.Enabled);
            }
        }

        /// <summary>Here the Windows task step fails, as it does without Task Scheduler: nothing stays saved and the server is not left expecting backups.</summary>
        [Fact]
        public void SaveSettingsRollsBackWhenTheScheduleFails()
        {
            using (Cloud cloud = new Cloud())
            {
                ClientSettings settings = cloud.Connect("corner-shop"); string root = Kit.Root(settings);
                // Switching the schedule on makes SaveSettings create a Windows task, which is the
                // step that fails here.
                settings.ScheduleEnabled = true;
                Exception error = Assert.Throws<InvalidOperationException>(() => ClientOperations.SaveSettings(root, settings));
                Assert.StartsWith("Reading the current Windows scheduled tasks failed.", error.Message);
                // The failed step undoes the whole save, so settings.json is not left on disk.
                Assert.False(File.Exists(Path.Combine(root, "settings.json")));
                Assert.False(new CloudClient(settings).Status(None).Profile.Enabled);
            }
        }

        /// <summary>
        /// Restore extracts into a new folder named CP-Recovery- plus the first 8 characters of the
        /// run Id. For example, an Id starting 3fa85f64 gives CP-Recovery-3fa85f64 under the
        /// recovery folder.
        /// </summary>
        [Fact]
        public void RestoreExtractsTheVerifiedArchiveOnce()
        {
            ClientSettings settings = Local(); string root = Kit.Root(settings);
            BackupResult run = ClientOperations.Run(root, settings, null, None);
            Assert.Equal("Completed", run.Status);
            string recovery = Kit.Folder();
            string folder = ClientOperations.Restore(run, recovery, null, None);
            Assert.Equal(Path.Combine(recovery, "CP-Recovery-" + run.Id.Substring(0, 8)), folder);
            // Both the top-level file and the nested sales file must come back with the same
            // content and under the same relative paths.
            Assert.Equal(File.ReadAllText(Path.Combine(root, "Shop", "till.db")), File.ReadAllText(Path.Combine(folder, "Shop", "till.db")));
            Assert.Equal("1,2,3", File.ReadAllText(Path.Combine(folder, "Shop", "sales", "day.csv")));
            // A second Restore of the same run into the same parent folder throws IOException
            // instead of writing over the first copy.
            Assert.Throws<IOException>(() => ClientOperations.Restore(run, recovery, null, None));
        }

        /// <summary>A ZIP whose manifest matches but whose entry climbs out of the recovery folder is refused before anything is written.</summary>
        [Fact]
        public void RestoreRefusesUnsafePathsAndChangedArchives()
        {
            // The archive is built by hand, so the manifest can list the escaping entry with a
            // correct length and hash. That leaves only the path check to reject it.
            string folder = Kit.Folder(), archive = Path.Combine(folder, "evil.zip");
            BackupResult run = new BackupResult { ArchivePath = archive };
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) writer.Write("x");
                // The manifest id equals run.Id, so the run check passes and the path is the only
                // reason for the refusal.
                XElement manifest = new XElement("Backup", new XAttribute("id", run.Id), new XElement("File", new XAttribute("path", "../evil.txt"), new XAttribute("length", 1), new XAttribute("sha256", SafeIO.HashText("x"))));
                using (Stream stream = zip.CreateEntry("FenroVik-Backup/manifest.xml").Open()) new XDocument(manifest).Save(stream);
            }
            string recovery = Kit.Folder();
            Assert.Throws<InvalidDataException>(() => ClientOperations.Restore(run, recovery, null, None));
            // The refusal comes before extraction, so the recovery folder is still empty.
            Assert.Empty(Directory.GetFileSystemEntries(recovery));
            // With a fresh Id the manifest no longer belongs to this run, and Restore rejects it
            // before looking at any path.
            run.Id = Guid.NewGuid().ToString("N");
            Assert.Contains("different backup run", Assert.Throws<InvalidDataException>(() => ClientOperations.Restore(run, recovery, null, None)).Message);
        }

        /// <summary>
        /// With KeepCount 1, each Completed run deletes older local archives. History keeps their
        /// records but marks them LocalRetained false.
        /// </summary>
        [Fact]
        public void LocalRetentionKeepsNewestAndPendingUploads()
        {
            ClientSettings settings = Local(); string root = Kit.Root(settings);
            settings.KeepCount = 1;
            BackupResult first = ClientOperations.Run(root, settings, null, None);
            // Waits over a second so the second archive gets a different name, since archive names
            // carry the time only to the second.
            Thread.Sleep(1100);
            BackupResult second = ClientOperations.Run(root, settings, null, None);
            Assert.Contains("Removed older local backup " + Path.GetFileName(first.ArchivePath), second.Message);
            Assert.False(File.Exists(first.ArchivePath));
            Assert.False(BackupEngine.History(root).Single(x => x.Id == first.Id).LocalRetained);
            // An archive still waiting for its upload stays, whatever the count.
            settings.CloudEnabled = true; settings.Endpoint = "http://127.0.0.1:" + Kit.FreePort(); settings.AllowLoopbackHttp = true; settings.StoreId = "corner-shop";
            // Fills in the remaining cloud fields: a 44-character access key and both email
            // addresses.
            settings.ProtectedAccessKey = SafeIO.Protect(new string('k', 44)); settings.CustomerEmail = "owner@corner.example"; settings.CompanyEmail = "alerts@vendor.example";
            BackupResult pending = ClientOperations.Run(root, settings, null, None);
            Thread.Sleep(1100);
            BackupResult last = ClientOperations.Run(root, settings, null, None);
            // Retention still keeps only one archive. Even so, the archive waiting for upload
            // survives, while the completed second run's archive is removed.
            Assert.Equal("Local complete", last.Status);
            Assert.True(File.Exists(pending.ArchivePath));
            Assert.False(File.Exists(second.ArchivePath));
        }

        [Fact]
        public void SettingsAndPlansRefuseWhatARunCannotDo()
        {
            ClientSettings settings = Local(); string root = Kit.Root(settings);
            // While a RunLease is held on root, another Run is refused. The lease is released when
            // the using statement ends.
            using (new RunLease(root)) Assert.Contains("Another FenroVik backup task", Assert.Throws<InvalidOperationException>(() => ClientOperations.Run(root, settings, null, None)).Message);
            // A destination inside a source folder is refused, because the backup would include
            // its own output.
            settings.Destination = Path.Combine(settings.Sources[0], "Backups");
            Assert.Contains("outside the files", Assert.Throws<ArgumentException>(() => ClientOperations.Run(root, settings, null, None)).Message);
            // A single missing source folder fails the whole run with FileNotFoundException.
            settings = Local(); settings.Sources.Add(Path.Combine(Kit.Folder(), "Missing"));
            Assert.Throws<FileNotFoundException>(() => ClientOperations.Run(Kit.Root(settings), settings, null, None));
            // With no sources at all, saving works while the schedule is off. Asking for a
            // schedule then fails with ArgumentException.
            root = Kit.Root(settings); settings.Sources.Clear();
            ClientOperations.SaveSettings(root, settings);
            settings.ScheduleEnabled = true;
            Assert.Throws<ArgumentException>(() => ClientOperations.SaveSettings(root, settings));
            // Local leaves AllowLoopbackHttp unset, so a plain http endpoint is refused even on
            // loopback.
            settings = Local(); settings.CloudEnabled = true; settings.Endpoint = "http://127.0.0.1:1";
            Assert.Contains("require HTTPS", Assert.Throws<InvalidOperationException>(() => ClientOperations.Run(Kit.Root(settings), settings, null, None)).Message);
            // CON is a reserved Windows device name, so it cannot serve as a store name.
            settings = Local(); settings.StoreName = "CON";
            Assert.Throws<ArgumentException>(() => ClientOperations.Run(Kit.Root(settings), settings, null, None));
            // A weekly plan with WeekDays 0 has no day selected and is refused.
            settings = Local(); settings.Frequency = "Weekly"; settings.WeekDays = 0;
            Assert.Throws<ArgumentException>(() => ClientOperations.Run(Kit.Root(settings), settings, null, None));
        }

        [Fact]
        public void PlanSavesAndLoadsAndRefusesOtherFiles()
        {
            string root = Kit.Folder();
            // Loading from a folder where no plan was ever saved throws with a message saying so.
            Assert.Contains("No backup settings", Assert.Throws<InvalidOperationException>(() => BackupPlan.Load(root)).Message);
            BackupPlan plan = new BackupPlan { Sources = new List<string> { Kit.Source(root) }, Destination = Path.Combine(root, "Backups"), KeepCount = 5, Frequency = "Weekly", WeekDays = 34, CloudEnabled = true, CloudStoreId = "corner-shop" };
            plan.Save(root);
            BackupPlan loaded = BackupPlan.Load(root);
            Assert.Equal(plan.Sources, loaded.Sources);
            Assert.Equal(new object[] { 5, "Weekly", 34, true, "corner-shop", plan.StartDate }, new object[] { loaded.KeepCount, loaded.Frequency, loaded.WeekDays, loaded.CloudEnabled, loaded.CloudStoreId, loaded.StartDate });
            // A plan file with another version value is reported as unreadable rather than loaded.
            File.WriteAllText(BackupPlan.ConfigPath(root), "<BackupPlan version=\"2\" />");
            Assert.Contains("could not be read", Assert.Throws<InvalidOperationException>(() => BackupPlan.Load(root)).Message);
        }

        [Fact]
        public void AgentIsInstalledFromTheLibraryAndScheduledByTaskXml()
        {
            string root = Kit.Folder();
            // InstallWorker copies the agent to agent/1.0.4 under root and returns its path. A
            // second call returns the same path.
            string worker = WindowsTasks.InstallWorker(root);
            Assert.Equal(Path.Combine(root, "agent", "1.0.4", "FenroVik.BackupAgent.exe"), worker);
            // Running the copied executable in this process with --help must return exit code 0.
            Assert.Equal(0, AppDomain.CurrentDomain.ExecuteAssembly(worker, new[] { "--help" }));
            Assert.Equal(worker, WindowsTasks.InstallWorker(root));
            ClientSettings settings = new ClientSettings { Time = "07:30", Frequency = "Weekly", WeekDays = 34 };
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            XDocument task = XDocument.Parse(WindowsTasks.Xml(settings, worker, false));
            // WeekDays 34 is 2 + 32, the bits for Monday and Friday. Those bits become the two
            // DaysOfWeek elements in that order.
            Assert.Equal(new[] { "Monday", "Friday" }, task.Descendants(ns + "DaysOfWeek").Single().Elements().Select(x => x.Name.LocalName));
            // StartBoundary is today's date with the settings time, padded with :00 seconds.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd") + "T07:30:00", task.Descendants(ns + "StartBoundary").Single().Value);
            // The normal task passes --scheduled. The retry task passes --retry and repeats every
            // 30 minutes (PT30M).
            Assert.Equal("--scheduled", task.Descendants(ns + "Arguments").Single().Value);
            XDocument retry = XDocument.Parse(WindowsTasks.Xml(settings, worker, true));
            Assert.Equal("--retry", retry.Descendants(ns + "Arguments").Single().Value);
            Assert.Equal("PT30M", retry.Descendants(ns + "Interval").Single().Value);
        }
    }
}
