/*
 * Holds the server's configuration and the records it keeps for stores, queued mail and completed
 * runs, plus an SMTP sender and an exception that carries a status code. ServerConfig starts from
 * built-in defaults, and Validate then normalizes DataRoot and rejects bad listener, size and mail
 * settings. EnsureSetupKey fills in a random setup key once and keeps it only in protected and
 * hashed form. GmailTransport reads host, port, user and protected password from the ServerConfig
 * passed on each call, so config changes take effect on the next send.
 */
namespace FenroVik.Server
{
    public sealed class ServerConfig
    {
        public const string DefaultDataRoot = @"C:\FenroVik Backup Clients\Clients";
        public string ListenUrl { get; set; }
        public string PublicUrl { get; set; }
        public string DataRoot { get; set; }
        public bool AllowLoopbackHttp { get; set; }
        public long MaxArchiveBytes { get; set; }
        public long StoreQuotaBytes { get; set; }
        public string MailHost { get; set; }
        public int MailPort { get; set; }
        public string MailUser { get; set; }
        public string ProtectedMailPassword { get; set; }
        public string CompanyEmail { get; set; }
        public string CertificateSha256 { get; set; }
        public string ProtectedSetupKey { get; set; }
        public string SetupKeyHash { get; set; }
        /// <summary>
        /// The defaults already pass Validate: the quota is above the archive limit and the port is
        /// 587. Because the mail fields start empty, MailReady stays false until a user and
        /// password are set.
        /// </summary>
        public ServerConfig()
        {
            ListenUrl = "https://+:8443/";
            PublicUrl = "https://203.0.113.10:8443/";
            DataRoot = DefaultDataRoot;
            MaxArchiveBytes = 53687091200L;
            StoreQuotaBytes = 214748364800L;
            MailHost = "smtp.gmail.com";
            MailPort = 587;
            MailUser = ""; ProtectedMailPassword = ""; CompanyEmail = "";
            CertificateSha256 = "";
        }
        /// <summary>
        /// Only the user, protected password and host count here. CompanyEmail may still be empty
        /// when this returns true.
        /// </summary>
        public bool MailReady { get { return !string.IsNullOrWhiteSpace(MailUser) && !string.IsNullOrWhiteSpace(ProtectedMailPassword) && !string.IsNullOrWhiteSpace(MailHost); } }
        /// <summary>
        /// Returns early only when both values exist. If either is missing, both are regenerated,
        /// so a hash left without its protected key is replaced. Thirty-two random bytes give a
        /// 44-character Base64 key, which lives only in a local variable.
        /// </summary>
        public void EnsureSetupKey()
        {
            if (!string.IsNullOrEmpty(ProtectedSetupKey) && !string.IsNullOrEmpty(SetupKeyHash)) return;
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                var bytes = new byte[32]; random.GetBytes(bytes); string key = System.Convert.ToBase64String(bytes);
                ProtectedSetupKey = SafeIO.Protect(key); SetupKeyHash = SafeIO.HashText(key);
            }
        }
        /// <summary>
        /// Validate has a side effect: it rewrites DataRoot to its full path, so call it before
        /// anything reads DataRoot. It throws InvalidDataException at the first failed check.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(ListenUrl) || !ListenUrl.EndsWith("/")) throw new System.IO.InvalidDataException("The server listener must end in /.");
            if (!ListenUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
            {
                System.Uri listen;
                if (!AllowLoopbackHttp || !System.Uri.TryCreate(ListenUrl, System.UriKind.Absolute, out listen) || listen.Scheme != "http" || !listen.IsLoopback)
                    throw new System.IO.InvalidDataException("Only HTTPS listeners or explicit loopback HTTP tests are allowed.");
            }
            DataRoot = BackupEngine.FullPath(DataRoot);
            SafeIO.NoLinks(DataRoot);
            // The archive limit must be at least 1024 bytes and no larger than the quota. A limit
            // of 1024 with a quota of 1024 passes.
            if (MaxArchiveBytes < 1024L || StoreQuotaBytes < MaxArchiveBytes) throw new System.IO.InvalidDataException("Invalid archive limit or store quota.");
            if (MailPort != 587) throw new System.IO.InvalidDataException("Use SMTP submission on port 587 with STARTTLS.");
            // Empty addresses skip the check, so mail can stay unconfigured.
            if (!string.IsNullOrEmpty(MailUser)) SafeIO.Email(MailUser);
            if (!string.IsNullOrEmpty(CompanyEmail)) SafeIO.Email(CompanyEmail);
        }
    }
    public sealed class SuccessfulRun
    {
        public string Id { get; set; }
        public System.DateTime StartedUtc { get; set; }
        public bool Cloud { get; set; }
        public SuccessfulRun()
        {
        }
    }
    /// <summary>
    /// A new instance starts with a keep count of 3, an empty profile and an empty run list, so
    /// none of these is null.
    /// </summary>
    public sealed class StoreState
    {
        public string Id { get; set; }
        public string TokenHash { get; set; }
        public int KeepCount { get; set; }
        public StoreProfile Profile { get; set; }
        public System.DateTime ActivatedUtc { get; set; }
        public System.DateTime LastTestUtc { get; set; }
        public System.Collections.Generic.List<SuccessfulRun> SuccessfulRuns { get; set; }
        public string StorageFolder { get; set; }
        public bool LegacyFolderPending { get; set; }
        public string EnrollmentRequestHash { get; set; }
        public string ProtectedStoreKey { get; set; }
        public StoreState() { KeepCount = 3; Profile = new StoreProfile(); SuccessfulRuns = new System.Collections.Generic.List<SuccessfulRun>(); }
    }
    public sealed class OutboxItem
    {
        public string Id { get; set; }
        public string StoreId { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public System.Collections.Generic.List<string> Recipients { get; set; }
        public System.Collections.Generic.List<string> Delivered { get; set; }
        public System.DateTime CreatedUtc { get; set; }
        public System.DateTime NextAttemptUtc { get; set; }
        public int Attempts { get; set; }
        public string LastError { get; set; }
        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public OutboxItem() { Recipients = new System.Collections.Generic.List<string>(); Delivered = new System.Collections.Generic.List<string>(); }
    }

    public sealed class GmailTransport : IMailTransport
    {
        /// <summary>
        /// A new client and message are built and disposed for every call. With EnableSsl on port
        /// 587, SmtpClient upgrades the connection through STARTTLS. The password is unprotected
        /// only at send time, and the timeout is 30 seconds.
        /// </summary>
        public void Send(ServerConfig config, string recipient, string subject, string body)
        {
            using (var client = new System.Net.Mail.SmtpClient(config.MailHost, config.MailPort))
            using (var message = new System.Net.Mail.MailMessage())
            {
                client.EnableSsl = true;
                client.UseDefaultCredentials = false;
                client.Credentials = new System.Net.NetworkCredential(config.MailUser, SafeIO.Unprotect(config.ProtectedMailPassword));
                client.Timeout = 30000;
                message.From = new System.Net.Mail.MailAddress(config.MailUser, "FenroVik Backup");
                // The recipient goes through SafeIO.Email, and its return value is what gets
                // added.
                message.To.Add(SafeIO.Email(recipient));
                message.Subject = subject; message.Body = body;
                message.SubjectEncoding = System.Text.Encoding.UTF8;
                message.BodyEncoding = System.Text.Encoding.UTF8;
                client.Send(message);
            }
        }
    }

    public sealed class ApiException : System.Exception
    {
        public readonly int Status;
        /// <summary>
        /// Status stores the code the caller supplies alongside the message text.
        /// </summary>
        public ApiException(int status, string text) : base(text) { Status = status; }
    }
}
