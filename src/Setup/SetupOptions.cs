/*
 * Holds the answers gathered by setup for a client or server install and checks them before use.
 * Validate(true) checks only the server fields. Validate(false) checks the client fields, trims
 * CustomerName, and validates the chosen sources and any imported connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using FenroVik.Server;

namespace FenroVik.Setup
{
    public sealed class SetupOptions
    {
        public string CustomerName{get;set;}
        public string CustomerEmail{get;set;}
        public ClientSetupProfile SetupProfile{get;set;}
        public string LocalRoot{get;set;}
        public int KeepCount{get;set;}
        public string Time{get;set;}
        public string Frequency{get;set;}
        public int WeekDays{get;set;}
        public List<string> Sources{get;set;}
        public bool? ScheduleAtInstall{get;set;}
        public bool? SuccessEmail{get;set;}
        public Enrolment Connection{get;set;}
        public string PublicIp{get;set;}
        public int Port{get;set;}
        public string DataRoot{get;set;}
        public string Sender{get;set;}
        public string AppPassword{get;set;}
        public string CompanyEmail{get;set;}
        public SetupOptions()
        {
            // Defaults: keep three backups, run at 01:00, use port 8443, and take the local root
            // from a fresh ClientSettings.
            KeepCount=3;Time="01:00";LocalRoot=new ClientSettings().Destination;PublicIp="203.0.113.10";Port=8443;
            DataRoot=ServerConfig.DefaultDataRoot;Sender="";AppPassword="";CompanyEmail="";
            CustomerName="";
        }
        /// <summary>
        /// The customer alert address must differ from the company recipient. Both are normalised
        /// by SafeIO.Email and compared without regard to case. With a connection file and no
        /// customer email given, the file's is checked, as Install then saves it.
        /// </summary>
        public void ValidateAlertRecipients(string companyEmail)
        {
            string recipient=SafeIO.Email(string.IsNullOrWhiteSpace(CustomerEmail)&&Connection!=null?Connection.CustomerEmail:CustomerEmail);
            if(string.Equals(recipient,SafeIO.Email(companyEmail),StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The server is connected. "+companyEmail+" is already the FenroVik alert recipient. Enter a different customer email for backup alerts, then check the connection again.");
            }
        }
        public void Validate(bool server)
        {
            if(server)
            {
                // Only an IPv4 literal passes; host names and IPv6 addresses fail.
                IPAddress ip;if(!IPAddress.TryParse(PublicIp,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork)throw new InvalidOperationException("Enter the server's public IPv4 address.");
                // Accepts 1024 to 65535 except 1097; the default 8443 passes.
                if(Port<1024||Port>65535||Port==1097)
                    throw new InvalidOperationException("Choose a separate backup port, such as 8443.");
                // These calls validate by throwing and their results are discarded. The server
                // branch returns before any client check.
                BackupEngine.FullPath(DataRoot);SafeIO.Email(Sender);SafeIO.Email(CompanyEmail);return;
            }
            CustomerName=(CustomerName??"").Trim();
            // The check runs after trimming, so surrounding spaces never reach the directory-name
            // check.
            SafeIO.CustomerDirectoryName(CustomerName);
            BackupEngine.FullPath(LocalRoot);if(KeepCount<1||KeepCount>10)throw new InvalidOperationException("Keep between 1 and 10 backups.");
            // Time must be exactly hh:mm; "01:00" parses to one hour.
            TimeSpan parsed;if(!TimeSpan.TryParseExact(Time,"hh\\:mm",CultureInfo.InvariantCulture,out parsed)||parsed.TotalHours>=24)throw new InvalidOperationException("Use a daily time such as 01:00.");
            // && binds tighter than ||. A null Frequency skips the check; otherwise it must be
            // Daily or Weekly, and WeekDays must be 1 to 127, so zero fails either way.
            if(Frequency!=null&&(Frequency!="Daily"&&Frequency!="Weekly"||WeekDays<1||WeekDays>127))throw new InvalidOperationException("Select at least one recurring weekday in the backup calendar.");
            if(Sources!=null&&Sources.Count>0)
            {
                // The sources are validated as a throwaway client plan using this name and
                // destination; the second argument is true only when scheduling at install.
                ClientSettings sample=new ClientSettings();sample.StoreName=CustomerName;sample.Destination=LocalRoot;sample.Sources=Sources;
                BackupEngine.Validate(sample.Plan(),ScheduleAtInstall==true);
            }
            if(ScheduleAtInstall==true&&(Sources==null||Sources.Count==0))throw new InvalidOperationException("Use Add files or Add folder to choose what the scheduled backup will include.");
            // A setup profile without a connection file needs a valid customer email of its own.
            if(SetupProfile!=null&&Connection==null)SafeIO.Email(CustomerEmail);
            if(Connection!=null)
            {
                SafeIO.Slug(Connection.StoreId);SafeIO.Email(Connection.CustomerEmail);SafeIO.Email(Connection.CompanyEmail);
                // The access key must be at least 32 characters; null or empty fails.
                if(string.IsNullOrEmpty(Connection.AccessKey)||Connection.AccessKey.Length<32)throw new InvalidOperationException("The connection file has an invalid store key.");
            }
        }
    }
}
