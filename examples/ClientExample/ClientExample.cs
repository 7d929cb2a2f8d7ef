/*
 * Reads an enrolment from the store file given as the first argument and merges it into any
 * settings already saved in the client root. The source folder replaces the source list, and the
 * settings are saved before anything else runs. The backup run, the cloud listing and the download
 * of the first listed copy then follow in order. A restore into Recovery happens last, and only
 * for a run that neither failed nor was cancelled. The exit code is 2 for bad arguments, 1 for a
 * failed or cancelled run and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenroVik.Examples
{
    /// <summary>
    /// Connects a client root to a store, backs up one folder, lists and downloads the newest
    /// cloud copy, and restores the local archive, printing each step's result.
    /// </summary>
    public static class ClientExample
    {
        public static int Main(string[] args)
        {
            // Only the store file and the source folder must exist; the client root argument is
            // not checked here.
            if (args.Length != 3 || !File.Exists(args[0]) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: FenroVik.ClientExample.exe STORE.cpbackup SOURCE_FOLDER CLIENT_ROOT");
                return 2;
            }
            string root = Path.GetFullPath(args[2]);
            Enrolment connection = SafeIO.Read<Enrolment>(args[0]);
            // Settings already in the client root, such as AllowLoopbackHttp, are kept.
            ClientSettings settings = ClientSettings.Load(root);
            settings.Endpoint = connection.Endpoint; settings.StoreId = connection.StoreId; settings.CertificateSha256 = connection.CertificateSha256;
            // Only the protected form of the access key is kept in the settings;
            // ClientSettings.AccessKey() reverses it when the key is needed.
            settings.ProtectedAccessKey = SafeIO.Protect(connection.AccessKey); settings.StoreName = connection.StoreName;
            settings.CustomerEmail = connection.CustomerEmail; settings.CompanyEmail = connection.CompanyEmail;
            // Sources is replaced rather than extended, so a rerun backs up just this folder.
            // ArchiveDirectory later adds the store's customer folder below Backups.
            settings.Sources = new[] { Path.GetFullPath(args[1]) }.ToList(); settings.Destination = Path.Combine(root, "Backups");
            ClientOperations.SaveSettings(root, settings);
            Console.WriteLine("Settings saved: " + Path.Combine(root, "settings.json"));

            // Console.WriteLine serves as the progress callback, so each step is printed as it
            // happens.
            BackupResult run = ClientOperations.Run(root, settings, Console.WriteLine, CancellationToken.None);
            Console.WriteLine("Backup: " + run.Status + ". " + run.Message);

            CloudClient cloud = new CloudClient(settings);
            var backups = cloud.List(CancellationToken.None);
            foreach (CloudBackup backup in backups) Console.WriteLine("Cloud: " + backup.Name + "  " + SafeIO.Size(backup.Length) + "  " + backup.Sha256);
            // The first entry in the order List returns is downloaded, and this happens whatever
            // the local run's status was.
            if (backups.Count > 0)
            {
                string download = Path.Combine(root, "Downloads", backups[0].Name);
                Directory.CreateDirectory(Path.GetDirectoryName(download));
                cloud.Download(backups[0], download, null, CancellationToken.None);
                Console.WriteLine("Downloaded: " + download);
            }
            // Any status other than "Failed" or "Cancelled" goes on to the restore.
            if (run.Status == "Failed" || run.Status == "Cancelled") return 1;
            string recovery = Path.Combine(root, "Recovery");
            Directory.CreateDirectory(recovery);
            Console.WriteLine("Restored: " + ClientOperations.Restore(run, recovery, null, CancellationToken.None));
            return 0;
        }
    }
}
