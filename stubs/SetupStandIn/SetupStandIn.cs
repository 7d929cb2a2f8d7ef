// Stand-in for the Windows side of setup, and for the setup wizard that drives SetupCore.
// StandInWindows hands the members that run here (CheckApplicationClosed, ProtectDirectory,
// PrepareClientConnection, SaveActiveClientSettings, QueueSelfRemoval) to WindowsIntegration. Of the
// rest, ConfigureServer does what Setup-Server.ps1 does that the rest of the code reads: it binds a
// certificate to the port with stubs/make-certificate.sh and records its SHA-256 in server.json.
// StopServer has no service to stop, and RegisterApplication and RemoveIntegration record what
// Windows would be asked to do in the state folder's windows-stand-in.log.
// Usage:
//   FenroVik.SetupStandIn.exe install-server INSTALL STATE DATA PORT SENDER COMPANY_EMAIL APP_PASSWORD
//   FenroVik.SetupStandIn.exe install-client INSTALL STATE CUSTOMER_NAME CUSTOMER_EMAIL LOCAL_ROOT client-setup.cpserver
//   FenroVik.SetupStandIn.exe uninstall-server|uninstall-client INSTALL STATE
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FenroVik.Server;
using FenroVik.Setup;

namespace FenroVik.StandIns
{
    public sealed class StandInWindows : ISetupWindows
    {
        readonly WindowsIntegration windows = new WindowsIntegration();

        static void Record(SetupPaths paths, string action)
        {
            Directory.CreateDirectory(paths.StateDirectory);
            File.AppendAllText(Path.Combine(paths.StateDirectory, "windows-stand-in.log"), DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " " + action + Environment.NewLine);
            Console.WriteLine("Windows would be asked to: " + action);
        }

        public void CheckApplicationClosed(SetupPaths paths) { windows.CheckApplicationClosed(paths); }
        public void ProtectDirectory(string path) { windows.ProtectDirectory(path); }
        public void StopServer() { }
        public void SaveActiveClientSettings(SetupPaths paths, ClientSettings settings) { windows.SaveActiveClientSettings(paths, settings); }
        public void PrepareClientConnection(SetupPaths paths, SetupOptions options, Action<string> progress) { windows.PrepareClientConnection(paths, options, progress); }
        public void QueueSelfRemoval(SetupPaths paths, string currentExecutable) { windows.QueueSelfRemoval(paths, currentExecutable); }

        public void ConfigureServer(string script, SetupPaths paths, SetupOptions options, Action<string> progress)
        {
            string maker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "make-certificate.sh");
            string pin;
            using (Process process = Process.Start(new ProcessStartInfo("bash", "\"" + maker + "\" " + options.Port.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                pin = process.StandardOutput.ReadToEnd().Trim(); process.WaitForExit();
                if (process.ExitCode != 0 || pin.Length != 64) throw new InvalidOperationException("The listener certificate could not be made.");
            }
            string configPath = Path.Combine(paths.StateDirectory, "server.json");
            ServerConfig config = SafeIO.Read<ServerConfig>(configPath); config.CertificateSha256 = pin; SafeIO.Write(configPath, config);
            // The script argument is only named in this log line; nothing here runs it, binds the
            // certificate to the port, opens the firewall or installs a service. Only the
            // certificate hash written to server.json above takes effect.
            Record(paths, "run " + script + ": bind the certificate " + pin + " to port " + options.Port + ", open firewall rule 'FenroVik Backup HTTPS " + options.Port + "', install service FenroVikBackupServer: " + Path.Combine(paths.InstallDirectory, "FenroVik.BackupServer.exe") + " --service --root " + paths.StateDirectory);
        }

        public void RegisterApplication(SetupPaths paths) { Record(paths, "add the uninstall entry and Start menu shortcut for " + paths.DisplayName + " in " + paths.InstallDirectory); }

        public void RemoveIntegration(SetupPaths paths, Action<string> progress)
        {
            Record(paths, paths.Server ? "stop and delete service FenroVikBackupServer, its certificate binding and firewall rule" : "stop and delete the FenroVik Backup Utility scheduled tasks");
            Record(paths, "remove the uninstall entry and Start menu shortcut for " + paths.DisplayName);
        }
    }

    public static class SetupStandIn
    {
        public static int Main(string[] args)
        {
            try
            {
                string command = args.Length > 2 ? args[0] : "";
                SetupPaths paths = new SetupPaths { Server = command.EndsWith("-server"), InstallDirectory = args.Length > 2 ? Path.GetFullPath(args[1]) : "", StateDirectory = args.Length > 2 ? Path.GetFullPath(args[2]) : "" };
                string self = typeof(SetupStandIn).Assembly.Location;
                if (command == "install-server" && args.Length == 8)
                {
                    SetupOptions options = new SetupOptions { PublicIp = "127.0.0.1", DataRoot = Path.GetFullPath(args[3]), Port = int.Parse(args[4], CultureInfo.InvariantCulture), Sender = args[5], CompanyEmail = args[6], AppPassword = args[7] };
                    SetupCore.Install(paths, options, SetupFiles.ExtractPayload(), self, new StandInWindows(), Console.WriteLine);
                    return 0;
                }
                if (command == "install-client" && args.Length == 7)
                {
                    SetupOptions options = new SetupOptions { CustomerName = args[3], CustomerEmail = args[4], LocalRoot = Path.GetFullPath(args[5]), SetupProfile = SafeIO.Read<ClientSetupProfile>(args[6]) };
                    SetupCore.Install(paths, options, SetupFiles.ExtractPayload(), self, new StandInWindows(), Console.WriteLine);
                    return 0;
                }
                if ((command == "uninstall-server" || command == "uninstall-client") && args.Length == 3)
                {
                    SetupCore.Uninstall(paths, self, new StandInWindows(), Console.WriteLine);
                    return 0;
                }
                Console.Error.WriteLine("Usage: install-server INSTALL STATE DATA PORT SENDER COMPANY_EMAIL APP_PASSWORD | install-client INSTALL STATE CUSTOMER_NAME CUSTOMER_EMAIL LOCAL_ROOT client-setup.cpserver | uninstall-server|uninstall-client INSTALL STATE");
                return 2;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
    }
}
