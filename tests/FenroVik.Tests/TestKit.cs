using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FenroVik;
using FenroVik.Server;
using Xunit;

// The server and client share process-wide state (console, ports, the machine key), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroVik.Tests
{
    /// <summary>Records each email instead of sending it.</summary>
    sealed class RecordingMail : IMailTransport
    {
        public readonly List<string> Sent = new List<string>();
        public void Send(ServerConfig config, string recipient, string subject, string body) { lock (Sent) Sent.Add(recipient + " | " + subject); }
    }

    /// <summary>
    /// A backup server in a fresh folder, served by ServerHost on loopback HTTP, or on HTTPS with a
    /// certificate from stubs/make-certificate.sh.
    /// </summary>
    sealed class Cloud : IDisposable
    {
        public readonly string Folder = Kit.Folder(), State;
        public readonly RecordingMail Mail = new RecordingMail();
        public readonly string Url, SetupKey;
        ServerHost host;

        public Cloud(bool mail = true, bool https = false)
        {
            State = Path.Combine(Folder, "state"); int port = Kit.FreePort();
            Url = (https ? "https" : "http") + "://127.0.0.1:" + port + "/";
            ServerConfig config = new ServerConfig { ListenUrl = https ? "https://+:" + port + "/" : Url, PublicUrl = Url, AllowLoopbackHttp = !https, DataRoot = Path.Combine(Folder, "data"), CompanyEmail = "alerts@vendor.example" };
            if (https) config.CertificateSha256 = Kit.Certificate(port);
            if (mail) { config.MailUser = "sender@vendor.example"; config.ProtectedMailPassword = SafeIO.Protect("abcdefghijklmnop"); }
            config.EnsureSetupKey(); SetupKey = SafeIO.Unprotect(config.ProtectedSetupKey);
            SafeIO.Write(Path.Combine(State, "server.json"), config);
            Start();
        }

        public ServerConfig Config { get { return SafeIO.Read<ServerConfig>(Path.Combine(State, "server.json")); } }
        public ServerEngine Engine() { return new ServerEngine(State, Config, Mail); }
        public void Start() { host = new ServerHost(State, Config, Mail); host.Start(); }
        public void Stop() { host.Dispose(); }
        public void Dispose() { Stop(); }
        public string[] Outbox() { return Directory.GetFiles(Path.Combine(State, "outbox"), "*.json"); }

        /// <summary>A new store and client settings connected to it, backing up one small folder.</summary>
        public ClientSettings Connect(string id)
        {
            Enrolment store = Engine().AddStore(id, "Store " + id, id + "@customer.example");
            string client = Kit.Folder();
            return new ClientSettings
            {
                Endpoint = store.Endpoint, StoreId = store.StoreId, CertificateSha256 = store.CertificateSha256, ProtectedAccessKey = SafeIO.Protect(store.AccessKey),
                AllowLoopbackHttp = Url.StartsWith("http:"), StoreName = store.StoreName, CustomerEmail = store.CustomerEmail, CompanyEmail = store.CompanyEmail,
                Sources = new List<string> { Kit.Source(client) }, Destination = Path.Combine(client, "Backups")
            };
        }
    }

    static class Kit
    {
        public static string Folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "fenrovik-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path); return path;
        }

        /// <summary>A folder "Shop" with two files, one of them in a subfolder.</summary>
        public static string Source(string parent)
        {
            string source = Path.Combine(parent, "Shop");
            Directory.CreateDirectory(Path.Combine(source, "sales"));
            File.WriteAllText(Path.Combine(source, "till.db"), "till " + Guid.NewGuid());
            File.WriteAllText(Path.Combine(source, "sales", "day.csv"), "1,2,3");
            return source;
        }

        /// <summary>The client root of the settings: the folder that holds their source.</summary>
        public static string Root(ClientSettings settings) { return Path.GetDirectoryName(settings.Sources[0]); }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }

        /// <summary>Binds a new certificate to the port as the stand-in does, and returns its SHA-256 pin.</summary>
        public static string Certificate(int port)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "make-certificate.sh");
            using (Process process = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string pin = process.StandardOutput.ReadToEnd().Trim(); process.WaitForExit();
                Assert.Equal(64, pin.Length); return pin;
            }
        }
    }
}
