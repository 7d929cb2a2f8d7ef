using System;
using System.Globalization;
using System.IO;

namespace FenroVik
{
    public static class Product
    {
        /// <summary>The client's state folder: settings, run records, queued events and the agent.</summary>
        public static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenroVik", "BackupUtility");
    }

    /// <summary>
    /// A store's schedule and alert recipients, as the client sends it and the server monitors it.
    /// Time is "HH:mm" in TimeZoneId. WeekDays bit 0 is Sunday through bit 6 Saturday, and counts
    /// only when Frequency is "Weekly".
    /// </summary>
    public sealed class StoreProfile
    {
        public string StoreName { get; set; }
        public string CustomerEmail { get; set; }
        public string CompanyEmail { get; set; }
        public string Time { get; set; }
        public string TimeZoneId { get; set; }
        public string Frequency { get; set; }
        public int WeekDays { get; set; }
        public bool Enabled { get; set; }
        public bool CloudEnabled { get; set; }
        public bool DailySuccessEmail { get; set; }
        public int GraceMinutes { get; set; }

        public StoreProfile()
        {
            Time = "01:00"; TimeZoneId = TimeZoneInfo.Local.Id; Frequency = "Daily"; WeekDays = 127;
            CloudEnabled = true; GraceMinutes = 120; StoreName = ""; CustomerEmail = ""; CompanyEmail = "";
        }

        public void Validate()
        {
            // Failure notices go to both recipients, so both are required.
            SafeIO.CustomerDirectoryName(StoreName); SafeIO.Email(CustomerEmail); SafeIO.Email(CompanyEmail);
            ValidateSchedule(Time, Frequency, WeekDays);
            if (GraceMinutes < 15 || GraceMinutes > 1440) throw new ArgumentException("Use an alert delay of 15 to 1440 minutes.");
            Zone();
        }

        /// <summary>Time is two-digit 24-hour "HH:mm"; Frequency is Daily or Weekly with at least one weekday.</summary>
        internal static void ValidateSchedule(string time, string frequency, int weekDays)
        {
            TimeSpan parsed;
            if (!TimeSpan.TryParseExact(time ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out parsed) || parsed.TotalHours >= 24) throw new ArgumentException("Use a daily time such as 01:00.");
            if ((frequency != "Daily" && frequency != "Weekly") || weekDays < 1 || weekDays > 127) throw new ArgumentException("Select at least one recurring weekday in the backup calendar.");
        }

        TimeZoneInfo Zone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId ?? ""); }
            catch (TimeZoneNotFoundException) { throw new ArgumentException("The store's time zone is not known on this server: " + TimeZoneId); }
        }

        public bool RunsOn(DateTime day)
        {
            return Frequency != "Weekly" || (WeekDays & (1 << (int)day.DayOfWeek)) != 0;
        }

        /// <summary>
        /// The UTC moment of Time on the given local day. A time skipped by a daylight-saving
        /// change falls an hour later, as the clock shows it.
        /// </summary>
        public DateTime DueUtc(DateTime day)
        {
            TimeZoneInfo zone = Zone();
            DateTime local = DateTime.SpecifyKind(day.Date.Add(TimeSpan.ParseExact(Time, @"hh\:mm", CultureInfo.InvariantCulture)), DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local)) local = local.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
    }

    public sealed class CloudBackup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string StoredName { get; set; }
        public long Length { get; set; }
        public string Sha256 { get; set; }
        public DateTime RunStartedUtc { get; set; }
        public DateTime ReceivedUtc { get; set; }
    }

    public sealed class UploadState
    {
        public long Offset { get; set; }
        public long Length { get; set; }
        public string Sha256 { get; set; }
        public string Name { get; set; }
        public string StoredName { get; set; }
        public DateTime RunStartedUtc { get; set; }
        public bool Complete { get; set; }
        public CloudBackup Receipt { get; set; }
    }

    public sealed class CloudStatus
    {
        public bool Ready { get; set; }
        public bool MailReady { get; set; }
        public string StoreId { get; set; }
        public DateTime ServerUtc { get; set; }
        public StoreProfile Profile { get; set; }
        public int KeepCount { get; set; }
        public string MailWarning { get; set; }
    }

    /// <summary>Kind is "Failure" or "LocalSuccess".</summary>
    public sealed class RunEvent
    {
        public string EventId { get; set; }
        public string RunId { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
        public DateTime OccurredUtc { get; set; }
    }

    /// <summary>A store's connection: the .cpbackup file that --add-store and enrolment export.</summary>
    public sealed class Enrolment
    {
        public string Endpoint { get; set; }
        public string CertificateSha256 { get; set; }
        public string StoreId { get; set; }
        public string AccessKey { get; set; }
        public string StoreName { get; set; }
        public string CustomerEmail { get; set; }
        public string CompanyEmail { get; set; }
    }

    public sealed class EnrollmentRequest
    {
        public string RequestId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerEmail { get; set; }
        public string MachineName { get; set; }
        public int KeepCount { get; set; }
        public string Time { get; set; }
        public string TimeZoneId { get; set; }
    }

    /// <summary>The server's client-setup.cpserver: where to connect and the key that enrols a new store.</summary>
    public sealed class ClientSetupProfile
    {
        public string Endpoint { get; set; }
        public string CertificateSha256 { get; set; }
        public string SetupKey { get; set; }
    }

    public sealed class SetupConnectionResult
    {
        public bool Ready { get; set; }
        public bool MailReady { get; set; }
        public bool StorageWritable { get; set; }
        public string CompanyEmail { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The exclusive lock on a state folder, held while its work runs. The share mode keeps out
    /// other holders in this process, and the byte lock other processes.
    /// </summary>
    public sealed class RunLease : IDisposable
    {
        readonly FileStream file;

        public RunLease(string root)
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "run.lease"); SafeIO.NoLinks(path);
            try
            {
                file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                try { file.Lock(0, 1); } catch (IOException) { file.Dispose(); throw; }
            }
            catch (IOException ex) { throw new InvalidOperationException("Another FenroVik backup task is using " + root + ". Wait for it to finish, then try again.", ex); }
        }

        public void Dispose() { file.Dispose(); }
    }
}
