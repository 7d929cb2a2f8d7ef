/*
 * Holds the client's persisted settings and projects them into the two shapes the rest of the
 * program uses. Plan() builds the local BackupPlan, whose Destination is the per-customer archive
 * folder, and Profile() builds the StoreProfile the server keeps. Load and Save read and write
 * settings.json under the given root. Validate picks how strictly to check the plan according to
 * whether the settings are being saved and whether the schedule is on, then checks the cloud
 * connection only when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenroVik
{
    /// <summary>
    /// The client's saved settings, kept in settings.json under the client root.
    /// </summary>
    public sealed class ClientSettings
    {
        public List<string> Sources { get; set; }
        public string Destination { get; set; }
        public int KeepCount { get; set; }
        public int CloudKeepCount { get; set; }
        public bool CloudEnabled { get; set; }
        public string Endpoint { get; set; }
        public string StoreId { get; set; }
        /// <summary>
        /// Holds the key only as SafeIO.Protect output; AccessKey() turns it back into the key.
        /// </summary>
        public string ProtectedAccessKey { get; set; }
        public string CertificateSha256 { get; set; }
        public bool AllowLoopbackHttp { get; set; }
        public string StoreName { get; set; }
        public string CustomerEmail { get; set; }
        public string CompanyEmail { get; set; }
        public bool DailySuccessEmail { get; set; }
        public bool ScheduleEnabled { get; set; }
        public string Time { get; set; }
        public string Frequency { get; set; }
        public int WeekDays { get; set; }
        public bool Wake { get; set; }
        public bool CatchUp { get; set; }

        public ClientSettings()
        {
            BackupPlan plan = BackupPlan.Defaults();
            // The cloud keep count starts from the plan's local KeepCount.
            Sources = new List<string>(); Destination = plan.Destination; KeepCount = plan.KeepCount; CloudKeepCount = plan.KeepCount;
            CloudEnabled = true; Endpoint = ""; StoreId = ""; ProtectedAccessKey = ""; CertificateSha256 = "";
            // The default time is fixed at "01:00" rather than taken from the plan.
            StoreName = ""; CustomerEmail = ""; CompanyEmail = ""; Time = "01:00"; Frequency = plan.Frequency; WeekDays = plan.WeekDays;
        }

        public static ClientSettings Load(string root)
        {
            string path = Path.Combine(root, "settings.json");
            // A missing file yields fresh defaults, and nothing is written until Save.
            return File.Exists(path) ? SafeIO.Read<ClientSettings>(path) : new ClientSettings();
        }

        public void Save(string root) { SafeIO.Write(Path.Combine(root, "settings.json"), this); }

        /// <summary>
        /// A run (saving false) and an active schedule need sources that exist now. Saved
        /// settings with the schedule off may have none yet. cloud checks the server connection
        /// and the alert profile.
        /// </summary>
        public void Validate(bool saving, bool cloud)
        {
            // A run, or any save with the schedule on, validates the plan and requires the sources
            // to exist now. A save with the schedule off validates the plan only if it has
            // sources, without requiring them to exist. With no sources, only the archive path is
            // built, through BackupEngine.FullPath and SafeIO.CustomerDirectoryName.
            if (!saving || ScheduleEnabled || Sources.Count > 0) BackupEngine.Validate(Plan(), !saving || ScheduleEnabled);
            else ArchiveDirectory();
            // The 1 to 10 range is checked even when cloud is false.
            if (CloudKeepCount < 1 || CloudKeepCount > 10) throw new ArgumentException("Keep 1 to 10 cloud copies.");
            if (!cloud) return;
            CloudClient.ValidateEndpoint(this); SafeIO.Slug(StoreId);
            // An empty ProtectedAccessKey gives an empty key, so settings that were never
            // connected fail here with the import message.
            if (AccessKey().Length < 32) throw new ArgumentException("Import the store's connection file first.");
            Profile().Validate();
        }

        public string AccessKey() { return string.IsNullOrEmpty(ProtectedAccessKey) ? "" : SafeIO.Unprotect(ProtectedAccessKey); }

        /// <summary>Archives go into the customer's own folder under Destination.</summary>
        public string ArchiveDirectory() { return Path.Combine(BackupEngine.FullPath(Destination), SafeIO.CustomerDirectoryName(StoreName)); }

        public BackupPlan Plan()
        {
            // Sources is copied, so changes to the plan's list leave these settings untouched.
            return new BackupPlan
            {
                Sources = new List<string>(Sources), ClientName = StoreName, Destination = ArchiveDirectory(), KeepCount = KeepCount,
                CloudEnabled = CloudEnabled, CloudEndpoint = Endpoint, CloudStoreId = StoreId,
                Time = Time, Frequency = Frequency, WeekDays = WeekDays, Wake = Wake, CatchUp = CatchUp
            };
        }

        public StoreProfile Profile()
        {
            // TimeZoneId is this PC's zone at the moment of the call; it is not stored in the
            // settings.
            return new StoreProfile
            {
                StoreName = StoreName, CustomerEmail = CustomerEmail, CompanyEmail = CompanyEmail, Time = Time, TimeZoneId = TimeZoneInfo.Local.Id,
                Frequency = Frequency, WeekDays = WeekDays, Enabled = ScheduleEnabled, CloudEnabled = CloudEnabled, DailySuccessEmail = DailySuccessEmail
            };
        }
    }
}
