/*
 * Holds the saved backup settings and the record of a single backup run. BackupPlan carries
 * sources, destination, retention count, cloud and schedule settings, and its constructor supplies
 * the defaults. Save validates through BackupEngine and then writes a versioned XML document under
 * the state root. Load reads that document back, checks its shape and validates again.
 * BackupResult records one run's outcome. Both types offer Copy, and BackupPlan's Copy also
 * duplicates its source list.
 */
namespace FenroVik
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public sealed class BackupPlan
    {
        public List<string> Sources { get; set; }
        public string ClientName { get; set; }
        public string Destination { get; set; }
        public int KeepCount { get; set; }
        public bool CloudEnabled { get; set; }
        public string CloudEndpoint { get; set; }
        public string CloudStoreId { get; set; }
        public DateTime StartDate { get; set; }
        public string Time { get; set; }
        public string Frequency { get; set; }
        public int WeekDays { get; set; }
        public string Account { get; set; }
        public bool Wake { get; set; }
        public bool CatchUp { get; set; }

        /// <summary>
        /// Load builds its plan through this constructor too, so WindowsIdentity.GetCurrent runs
        /// even when every value is then overwritten from XML.
        /// </summary>
        public BackupPlan()
        {
            Sources = new List<string>();
            ClientName = Environment.MachineName;
            Destination = @"C:\Backups";
            KeepCount = 3;
            StartDate = DateTime.Today;
            Time = "00:15";
            Frequency = "Daily";
            WeekDays = 127;
            Account = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

        public static BackupPlan Defaults()
        {
            return new BackupPlan();
        }

        /// <summary>
        /// MemberwiseClone shares the Sources list, so a new list is made; otherwise adding a
        /// source to the copy would change the original. The remaining members are strings, value
        /// types or DateTime, so sharing them is harmless.
        /// </summary>
        public BackupPlan Copy()
        {
            BackupPlan plan = (BackupPlan)MemberwiseClone();
            plan.Sources = Sources == null ? null : new List<string>(Sources);
            return plan;
        }

        public static string ConfigPath(string stateRoot)
        {
            return Path.Combine(BackupEngine.FullPath(stateRoot), "BackupPlan.xml");
        }

        /// <summary>
        /// Validate runs before anything is built, so an invalid plan never reaches disk. Sources
        /// and Destination are stored as full paths. StartDate uses the invariant yyyy-MM-dd form
        /// that Load parses with ParseExact, which keeps reads independent of the machine's
        /// culture.
        /// </summary>
        public void Save(string stateRoot)
        {
            BackupEngine.Validate(this, false);
            XDocument doc = new XDocument(new XElement("BackupPlan",
                new XAttribute("version", "1"),
                new XElement("Sources", Sources.Select(delegate(string s) { return new XElement("Source", BackupEngine.FullPath(s)); })),
                new XElement("ClientName", ClientName), new XElement("Destination", BackupEngine.FullPath(Destination)),
                new XElement("KeepCount", KeepCount), new XElement("CloudEnabled", CloudEnabled),
                new XElement("CloudEndpoint", CloudEndpoint), new XElement("CloudStoreId", CloudStoreId),
                new XElement("StartDate", StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XElement("Time", Time), new XElement("Frequency", Frequency), new XElement("WeekDays", WeekDays),
                new XElement("Account", Account), new XElement("Wake", Wake), new XElement("CatchUp", CatchUp)));
            BackupEngine.AtomicXml(ConfigPath(stateRoot), doc);
        }

        /// <summary>
        /// The missing-file check sits outside the try, so it keeps its own message. Every later
        /// failure is rewrapped with the inner message appended. That covers a wrong root or
        /// version, a missing Sources element, a missing numeric or boolean element (whose explicit
        /// XElement cast throws), a bad date, or a Validate rejection.
        /// </summary>
        public static BackupPlan Load(string stateRoot)
        {
            string path = ConfigPath(stateRoot);
            if (!File.Exists(path)) throw new InvalidOperationException("No backup settings have been saved yet. Choose the files and backup folder first.");
            try
            {
                XElement root = BackupEngine.ReadXml(path).Root;
                // Only version "1" is accepted, which is the value Save writes.
                if (root == null || root.Name != "BackupPlan" || (string)root.Attribute("version") != "1") throw new InvalidDataException("Unrecognized backup settings format.");
                BackupPlan plan = new BackupPlan
                {
                    Sources = root.Element("Sources").Elements("Source").Select(delegate(XElement s) { return s.Value; }).ToList(),
                    ClientName = (string)root.Element("ClientName") ?? Environment.MachineName,
                    Destination = (string)root.Element("Destination"), KeepCount = (int)root.Element("KeepCount"),
                    CloudEnabled = (bool)root.Element("CloudEnabled"), CloudEndpoint = (string)root.Element("CloudEndpoint"),
                    CloudStoreId = (string)root.Element("CloudStoreId"),
                    StartDate = DateTime.ParseExact((string)root.Element("StartDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Time = (string)root.Element("Time"), Frequency = (string)root.Element("Frequency"),
                    WeekDays = (int)root.Element("WeekDays"), Account = (string)root.Element("Account"),
                    Wake = (bool)root.Element("Wake"), CatchUp = (bool)root.Element("CatchUp")
                };
                BackupEngine.Validate(plan, false);
                return plan;
            }
            catch (Exception ex) { throw new InvalidOperationException("The saved backup settings could not be read. Review and save the backup settings again. " + ex.Message, ex); }
        }
    }

    public sealed class BackupResult
    {
        public string Id { get; set; }
        public DateTime Started { get; set; }
        public DateTime Finished { get; set; }
        public string Status { get; set; }
        public string ArchivePath { get; set; }
        public string ArchiveCustomer { get; set; }
        public DateTimeOffset NamedAt { get; set; }
        public int NameSequence { get; set; }
        public int NameFormat { get; set; }
        public int FileCount { get; set; }
        public long Bytes { get; set; }
        public string Message { get; set; }
        public string CloudFileId { get; set; }
        public bool CloudRequested { get; set; }
        /// <summary>
        /// An alias over CloudRequested; writing either property changes both.
        /// </summary>
        public bool IsCloudRequested
        {
            get { return CloudRequested; }
            set { CloudRequested = value; }
        }

        public bool LocalRetained { get; set; }
        public string CloudEndpoint { get; set; }
        public string CloudStoreId { get; set; }

        /// <summary>
        /// Each new result gets a fresh Id in Guid "N" form, 32 hex digits with no dashes. It
        /// starts as Running, with empty strings rather than nulls for path, message and cloud file
        /// id.
        /// </summary>
        public BackupResult()
        {
            Id = Guid.NewGuid().ToString("N");
            Status = "Running";
            ArchivePath = "";
            Message = "";
            CloudFileId = "";
        }

        /// <summary>
        /// The clone is shallow, but every member is a string, value type or DateTimeOffset, so the
        /// copy can be changed without affecting the original.
        /// </summary>
        internal BackupResult Copy()
        {
            return (BackupResult)MemberwiseClone();
        }
    }
}
