/*
 * Installs or removes the client or server edition of the backup application, and leaves the
 * Windows-specific work to the ISetupWindows implementation passed in. Install checks the options
 * and that the application is closed, protects the state directory and copies the payload files.
 * The server path then writes server.json, may move storage to a new data root, runs the server
 * setup script and exports a client setup profile. The client path saves its settings instead.
 * installation.json is written near the end of Install and is required by Uninstall. Uninstall
 * removes the integration, then deletes a fixed list of files and their backups.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using FenroVik.Server;

namespace FenroVik.Setup
{
    public static class SetupCore
    {
        /// <summary>
        /// The progress callback may be null, and every status message goes through this helper.
        /// </summary>
        static void Report(Action<string> progress,string message){if(progress!=null)progress(message);}

        public static void Install(SetupPaths paths,SetupOptions options,string payloadRoot,string installer,ISetupWindows windows,Action<string> progress)
        {
            options.Validate(paths.Server);
            windows.CheckApplicationClosed(paths);
            // A null Sources list leaves the saved sources unchanged (see the assignment further
            // down). An empty list would clear them, so it is refused while the saved schedule is
            // enabled.
            if(!paths.Server&&options.Sources!=null&&options.Sources.Count==0&&ClientSettings.Load(paths.StateDirectory).ScheduleEnabled)throw new InvalidOperationException("Keep at least one source for the active schedule, or pause it in Backup Utility first.");
            string oldPath=null;bool oldMail=false;
            if(paths.Server)
            {
                StorageMigration.Recover(paths.StateDirectory);
                oldPath=Path.Combine(paths.StateDirectory,"server.json");
                // oldMail is true only when an existing server.json already holds a non-empty
                // protected mail password, and only then may the app password be left blank.
                oldMail=File.Exists(oldPath)&&!string.IsNullOrEmpty(SafeIO.Read<ServerConfig>(oldPath).ProtectedMailPassword);
                if(!oldMail&&string.IsNullOrWhiteSpace(options.AppPassword))throw new InvalidOperationException("Enter the sending account's app password for the first installation.");
            }
            // The state directory is protected before any settings are written into it.
            windows.ProtectDirectory(paths.StateDirectory);
            if(!paths.Server){windows.PrepareClientConnection(paths,options,progress);}
            Directory.CreateDirectory(paths.InstallDirectory);
            SafeIO.NoLinks(paths.InstallDirectory);
            if(paths.Server){Report(progress,"Stopping only the FenroVik backup service for the update...");windows.StopServer();}
            var source=Path.Combine(payloadRoot,paths.Server?"Server":"Client");
            // Only top-level files of the Server or Client payload folder are copied: .exe and
            // .config files plus the two named scripts. Each copy keeps a one-time backup of the
            // file it replaces.
            foreach(var file in Directory.GetFiles(source)){var name=Path.GetFileName(file);if(name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".config",StringComparison.OrdinalIgnoreCase)||name=="Setup-Server.ps1"||name=="Test-Server.ps1")SetupFiles.Copy(file,Path.Combine(paths.InstallDirectory,name),true);}
            // The running installer copies itself in as the uninstaller.
            SetupFiles.Copy(installer,Path.Combine(paths.InstallDirectory,"Uninstall.exe"),true);
            if(paths.Server)
            {
                Report(progress,"Preserving server credentials and preparing customer storage...");
                var serverPath=Path.Combine(paths.StateDirectory,"server.json");var existing=File.Exists(serverPath);
                // An existing config keeps its own DataRoot, so the comparison below can detect a
                // changed data root.
                var config=existing?SafeIO.Read<ServerConfig>(serverPath):new ServerConfig{DataRoot=options.DataRoot};
                config.EnsureSetupKey();config.MailUser=SafeIO.Email(options.Sender);config.CompanyEmail=SafeIO.Email(options.CompanyEmail);
                // Spaces are stripped from the app password before it is protected.
                if(!string.IsNullOrEmpty(options.AppPassword))config.ProtectedMailPassword=SafeIO.Protect(options.AppPassword.Replace(" ",""));
                if(!config.MailReady)throw new InvalidOperationException("Enter the sending account's app password for the first installation.");
                config.PublicUrl="https://"+options.PublicIp+":"+options.Port.ToString(CultureInfo.InvariantCulture)+"/";config.ListenUrl="https://+:"+options.Port.ToString(CultureInfo.InvariantCulture)+"/";config.Validate();
                SafeIO.Write(serverPath,config);
                // server.json is already saved with the old DataRoot. The roots are compared as
                // full paths, ignoring case, and only a real change triggers MoveRoot.
                if(!string.Equals(BackupEngine.FullPath(config.DataRoot),BackupEngine.FullPath(options.DataRoot),StringComparison.OrdinalIgnoreCase))StorageMigration.MoveRoot(paths.StateDirectory,options.DataRoot,progress);
                windows.ProtectDirectory(options.DataRoot);config=SafeIO.Read<ServerConfig>(serverPath);new ServerEngine(paths.StateDirectory,config,new GmailTransport());
                windows.ConfigureServer(Path.Combine(paths.InstallDirectory,"Setup-Server.ps1"),paths,options,progress);
                // server.json is read again after the setup script has run, and the setup profile
                // is exported from that state.
                var completeConfig=SafeIO.Read<ServerConfig>(serverPath);var engine=new ServerEngine(paths.StateDirectory,completeConfig,new GmailTransport());var profilePath=Path.Combine(paths.StateDirectory,"client-setup.cpserver");
                SafeIO.Write(profilePath,engine.ExportSetupProfile());
            }
            else
            {
                // keepRunning records the schedule state before the options change it. A null
                // ScheduleAtInstall or SuccessEmail keeps the stored value. KeepCount sets both
                // the local and the cloud retention.
                Report(progress,"Saving customer setup and local backup settings...");var settings=ClientSettings.Load(paths.StateDirectory);var keepRunning=settings.ScheduleEnabled;if(options.ScheduleAtInstall.HasValue)settings.ScheduleEnabled=options.ScheduleAtInstall.Value;if(options.SuccessEmail.HasValue)settings.DailySuccessEmail=options.SuccessEmail.Value;settings.StoreName=options.CustomerName.Trim();settings.Destination=BackupEngine.FullPath(options.LocalRoot);settings.KeepCount=options.KeepCount;settings.CloudKeepCount=options.KeepCount;settings.Time=options.Time;
                // WeekDays is replaced only together with Frequency.
                if(options.Frequency!=null){settings.Frequency=options.Frequency;settings.WeekDays=options.WeekDays;}
                if(options.Sources!=null)settings.Sources=options.Sources.ToList();
                if(options.Connection!=null)
                {
                    // Trailing slashes are trimmed from the endpoint. A blank CustomerEmail option
                    // falls back to the one carried by the connection.
                    settings.Endpoint=options.Connection.Endpoint.TrimEnd('/');settings.StoreId=options.Connection.StoreId;settings.ProtectedAccessKey=SafeIO.Protect(options.Connection.AccessKey);settings.CertificateSha256=options.Connection.CertificateSha256;settings.CustomerEmail=string.IsNullOrWhiteSpace(options.CustomerEmail)?options.Connection.CustomerEmail:SafeIO.Email(options.CustomerEmail);settings.CompanyEmail=options.Connection.CompanyEmail;CloudClient.ValidateEndpoint(settings);
                }
                Directory.CreateDirectory(settings.ArchiveDirectory());
                // If the schedule is on now or was on before, saving goes through
                // SaveActiveClientSettings; otherwise the settings are saved directly.
                if(settings.ScheduleEnabled||keepRunning)windows.SaveActiveClientSettings(paths,settings);else settings.Save(paths.StateDirectory);
                // The setup key is blanked on the options object only after the settings have been
                // saved.
                if(options.SetupProfile!=null)options.SetupProfile.SetupKey="";
            }
            SafeIO.Write(Path.Combine(paths.InstallDirectory,"installation.json"),new{Product=paths.DisplayName,Version="1.0.4"});
            windows.RegisterApplication(paths);
            Report(progress,paths.Server?"Server installed. The backup service starts automatically with Windows.":"Client installed. Review Sources, Email and Schedule in Backup Utility.");
        }

        public static void Uninstall(SetupPaths paths,string currentExecutable,ISetupWindows windows,Action<string> progress)
        {
            windows.CheckApplicationClosed(paths);
            // The marker file written at the end of Install must exist before anything is removed.
            if(!File.Exists(Path.Combine(paths.InstallDirectory,"installation.json")))throw new InvalidOperationException("This installation was not registered by the EXE installer. Run the new setup once before uninstalling.");
            Report(progress,"Removing FenroVik tasks, service and Windows application entries...");
            windows.RemoveIntegration(paths,progress);
            // Only these names are deleted, so backup ZIPs and the state directory are left in
            // place.
            var names=paths.Server?new[]{"FenroVik.BackupServer.exe","FenroVik.BackupServer.exe.config","FenroVik Backup Server Manager.exe","FenroVik Backup Server Manager.exe.config","Setup-Server.ps1","Test-Server.ps1","installation.json"}:new[]{"FenroVik Backup Utility.exe","FenroVik Backup Utility.exe.config","installation.json"};
            foreach(var name in names)
            {
                // Each path is resolved, checked for links and required to stay inside the install
                // directory before deletion.
                var path=Path.GetFullPath(Path.Combine(paths.InstallDirectory,name));SafeIO.NoLinks(path);if(!SafeIO.IsUnder(path,paths.InstallDirectory))throw new InvalidOperationException("Unexpected uninstall path.");
                // The "name.before-*.bak" copies that SetupFiles.Copy leaves behind are deleted as
                // well.
                if(File.Exists(path))File.Delete(path);foreach(var backup in Directory.GetFiles(paths.InstallDirectory,name+".before-*.bak")){SafeIO.NoLinks(backup);File.Delete(backup);}
            }
            windows.QueueSelfRemoval(paths,currentExecutable);
            Report(progress,"Application removed. Existing backup ZIPs and saved settings were preserved.");
        }
    }
}
