/*
 * Tests the installer core for server and client. It covers what the embedded payload holds, and a
 * server install that protects the mail password, exports the client setup profile and moves
 * storage. It also covers an uninstall that removes only installed files, and client installs from
 * a connection file or a setup profile. TestWindows implements ISetupWindows by forwarding the
 * filesystem steps to WindowsIntegration. The stop, register and remove steps are only recorded in
 * Calls so their order can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FenroVik;
using FenroVik.Server;
using FenroVik.Setup;
using Xunit;

namespace FenroVik.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// WindowsIntegration where it runs under Mono; the service, PowerShell, registry and task
        /// steps are recorded, and ConfigureServer writes the pin as Setup-Server.ps1 does.
        /// </summary>
        sealed class TestWindows : ISetupWindows
        {
            readonly WindowsIntegration windows = new WindowsIntegration();
            /// <summary>
            /// Records stop, register and remove steps in call order for the sequence assertion
            /// after two installs.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public void CheckApplicationClosed(SetupPaths paths) { windows.CheckApplicationClosed(paths); }
            public void ProtectDirectory(string path) { windows.ProtectDirectory(path); }
            public void StopServer() { Calls.Add("StopServer"); }
            public void ConfigureServer(string script, SetupPaths paths, SetupOptions options, Action<string> progress)
            {
                // The install must have copied the setup script into place before configuring the
                // server.
                Assert.True(File.Exists(script));
                string path = Path.Combine(paths.StateDirectory, "server.json");
                // Writes a 64-character certificate pin into server.json, which the install later
                // copies into client-setup.cpserver.
                ServerConfig config = SafeIO.Read<ServerConfig>(path); config.CertificateSha256 = new string('c', 64); SafeIO.Write(path, config);
            }
            public void SaveActiveClientSettings(SetupPaths paths, ClientSettings settings) { windows.SaveActiveClientSettings(paths, settings); }
            public void PrepareClientConnection(SetupPaths paths, SetupOptions options, Action<string> progress) { windows.PrepareClientConnection(paths, options, progress); }
            public void RegisterApplication(SetupPaths paths) { Calls.Add("RegisterApplication"); }
            public void RemoveIntegration(SetupPaths paths, Action<string> progress) { Calls.Add("RemoveIntegration"); }
            public void QueueSelfRemoval(SetupPaths paths, string currentExecutable) { windows.QueueSelfRemoval(paths, currentExecutable); }
        }

        /// <summary>
        /// The test assembly's path is passed as the installer executable.
        /// </summary>
        static readonly string Installer = typeof(SetupTests).Assembly.Location;

        /// <summary>
        /// Install and state directories sit side by side under one temporary folder.
        /// </summary>
        static SetupPaths Paths(bool server, string folder) { return new SetupPaths { Server = server, InstallDirectory = Path.Combine(folder, "install"), StateDirectory = Path.Combine(folder, "state") }; }

        static SetupOptions ServerOptions(string dataRoot, string password)
        {
            return new SetupOptions { PublicIp = "127.0.0.1", Port = 9443, DataRoot = dataRoot, Sender = "sender@vendor.example", CompanyEmail = "alerts@vendor.example", AppPassword = password };
        }

        [Fact]
        public void PayloadHoldsServerAndClientFolders()
        {
            string payload = SetupFiles.ExtractPayload();
            // The Server folder holds exactly the server executable and its setup script.
            Assert.Equal(new[] { "FenroVik.BackupServer.exe", "Setup-Server.ps1" }, Directory.GetFiles(Path.Combine(payload, "Server")).Select(Path.GetFileName).OrderBy(x => x));
            Assert.True(Directory.Exists(Path.Combine(payload, "Client")));
            // Each ExtractPayload call extracts into a new folder.
            Assert.NotEqual(payload, SetupFiles.ExtractPayload());
        }

        [Fact]
        public void ServerInstallProtectsMailExportsClientSetupAndMovesStorage()
        {
            string folder = Kit.Folder(); SetupPaths paths = Paths(true, folder); TestWindows windows = new TestWindows();
            // A first install with an empty app password is refused.
            Assert.Throws<InvalidOperationException>(() => SetupCore.Install(paths, ServerOptions(Path.Combine(folder, "data"), ""), SetupFiles.ExtractPayload(), Installer, windows, null));
            SetupCore.Install(paths, ServerOptions(Path.Combine(folder, "data"), "abcd efgh ijkl mnop"), SetupFiles.ExtractPayload(), Installer, windows, null);
            ServerConfig config = SafeIO.Read<ServerConfig>(Path.Combine(paths.StateDirectory, "server.json"));
            // Spaces are removed before the password is protected, so abcd efgh ijkl mnop is
            // stored as abcdefghijklmnop.
            Assert.Equal("abcdefghijklmnop", SafeIO.Unprotect(config.ProtectedMailPassword));
            // The public URL uses the given IP and port, while the listen URL binds every host
            // with + on the same port.
            Assert.Equal(new[] { "https://127.0.0.1:9443/", "https://+:9443/" }, new[] { config.PublicUrl, config.ListenUrl });
            ClientSetupProfile profile = SafeIO.Read<ClientSetupProfile>(Path.Combine(paths.StateDirectory, "client-setup.cpserver"));
            Assert.Equal(new string('c', 64), profile.CertificateSha256);
            Assert.Equal(config.SetupKeyHash, SafeIO.HashText(profile.SetupKey));
            Assert.True(File.Exists(Path.Combine(paths.InstallDirectory, "installation.json")));
            Assert.True(File.Exists(Path.Combine(paths.InstallDirectory, "FenroVik.BackupServer.exe")));
            // A second install with a new data root moves the storage and keeps the stored password.
            File.WriteAllText(Path.Combine(folder, "data", "kept.txt"), "kept");
            // An empty password on a later install keeps the stored one.
            SetupCore.Install(paths, ServerOptions(Path.Combine(folder, "moved"), ""), SetupFiles.ExtractPayload(), Installer, windows, null);
            config = SafeIO.Read<ServerConfig>(Path.Combine(paths.StateDirectory, "server.json"));
            Assert.Equal(Path.Combine(folder, "moved"), config.DataRoot);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "moved", "kept.txt")));
            Assert.False(Directory.Exists(Path.Combine(folder, "data")));
            Assert.Equal("abcdefghijklmnop", SafeIO.Unprotect(config.ProtectedMailPassword));
            // Each install stops the server and then registers the application, once per install.
            Assert.Equal(new[] { "StopServer", "RegisterApplication", "StopServer", "RegisterApplication" }, windows.Calls);
        }

        [Fact]
        public void UninstallRemovesOnlyListedFiles()
        {
            string folder = Kit.Folder(); SetupPaths paths = Paths(true, folder); TestWindows windows = new TestWindows();
            // Uninstalling before anything was installed throws.
            Assert.Throws<InvalidOperationException>(() => SetupCore.Uninstall(paths, Installer, windows, null));
            // Installing twice makes the second install back up the existing server executable
            // with a .before-1.0.4.bak suffix.
            for (int i = 0; i < 2; i++) SetupCore.Install(paths, ServerOptions(Path.Combine(folder, "data"), "abcd efgh ijkl mnop"), SetupFiles.ExtractPayload(), Installer, windows, null);
            Assert.True(File.Exists(Path.Combine(paths.InstallDirectory, "FenroVik.BackupServer.exe.before-1.0.4.bak")));
            // This file is not among the installed files, so uninstall must leave it.
            File.WriteAllText(Path.Combine(paths.InstallDirectory, "notes.txt"), "mine");
            SetupCore.Uninstall(paths, Installer, windows, null);
            foreach (string name in new[] { "FenroVik.BackupServer.exe", "FenroVik.BackupServer.exe.before-1.0.4.bak", "Setup-Server.ps1", "installation.json", "Uninstall.exe" })
                Assert.False(File.Exists(Path.Combine(paths.InstallDirectory, name)), name);
            Assert.True(File.Exists(Path.Combine(paths.InstallDirectory, "notes.txt")));
            // Uninstall keeps server.json and the data folder.
            Assert.True(File.Exists(Path.Combine(paths.StateDirectory, "server.json")));
            Assert.True(Directory.Exists(Path.Combine(folder, "data")));
            Assert.Contains("RemoveIntegration", windows.Calls);
            // A second uninstall throws again, because the install record is gone.
            Assert.Throws<InvalidOperationException>(() => SetupCore.Uninstall(paths, Installer, windows, null));
        }

        [Fact]
        public void ClientInstallConnectsWithConnectionFileOrSetupProfile()
        {
            using (Cloud cloud = new Cloud(https: true))
            {
                Enrolment connection = cloud.Engine().AddStore("corner-shop", "Corner Shop", "owner@corner.example");
                string folder = Kit.Folder(); SetupPaths paths = Paths(false, folder);
                SetupOptions options = new SetupOptions { CustomerName = "Corner Shop", LocalRoot = Path.Combine(folder, "backups"), Connection = connection };
                SetupCore.Install(paths, options, SetupFiles.ExtractPayload(), Installer, new TestWindows(), null);
                ClientSettings settings = ClientSettings.Load(paths.StateDirectory);
                // Installing from a connection copies the store Id, both email addresses and the
                // server's certificate pin into the client settings.
                Assert.Equal(new[] { "corner-shop", "owner@corner.example", "alerts@vendor.example", cloud.Config.CertificateSha256 }, new[] { settings.StoreId, settings.CustomerEmail, settings.CompanyEmail, settings.CertificateSha256 });
                // A local backup folder named after the customer is created under LocalRoot.
                Assert.True(Directory.Exists(Path.Combine(folder, "backups", "Corner Shop")));
                Assert.True(new CloudClient(settings).Status(CancellationToken.None).Ready);

                folder = Kit.Folder(); paths = Paths(false, folder);
                // Without a connection file, the setup profile lets the install register the store
                // with the server itself.
                options = new SetupOptions { CustomerName = "Hill Bakery", CustomerEmail = "owner@bakery.example", LocalRoot = Path.Combine(folder, "backups"), SetupProfile = cloud.Engine().ExportSetupProfile() };
                SetupCore.Install(paths, options, SetupFiles.ExtractPayload(), Installer, new TestWindows(), null);
                settings = ClientSettings.Load(paths.StateDirectory);
                // The store Id is derived from the customer name, so Hill Bakery becomes
                // hill-bakery.
                Assert.Equal("hill-bakery", settings.StoreId);
                Assert.Equal("Hill Bakery", new CloudClient(settings).Status(CancellationToken.None).Profile.StoreName);
                // Once used, the setup key is cleared from the options.
                Assert.Equal("", options.SetupProfile.SetupKey);
                Assert.True(File.Exists(Path.Combine(paths.InstallDirectory, "installation.json")));
            }
        }

        [Fact]
        public void ConnectionCheckNeedsACustomerEmailOtherThanTheCompanys()
        {
            using (Cloud cloud = new Cloud(https: true))
            {
                // Emails are compared ignoring case, so the company address in different case is
                // still refused as the customer email.
                SetupOptions options = new SetupOptions { CustomerEmail = "Alerts@Vendor.example", SetupProfile = cloud.Engine().ExportSetupProfile() };
                Assert.Contains("already the FenroVik alert recipient", Assert.Throws<InvalidOperationException>(() => WindowsIntegration.CheckClientConnection(options)).Message);
                options.CustomerEmail = "owner@corner.example";
                Assert.True(WindowsIntegration.CheckClientConnection(options).Ready);
            }
        }
    }
}
