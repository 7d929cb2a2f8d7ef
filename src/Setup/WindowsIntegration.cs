/*
 * Carries out the Windows side of installing and removing the server or client role: checking the
 * program is closed, stopping or deleting the Windows service, running PowerShell, netsh and
 * sc.exe, and writing the Add/Remove Programs entry and Start menu shortcut. External tools all go
 * through Run, which quotes each argument with Quote and collects the tool's output into one text.
 * On the client side, PrepareClientConnection first calls CheckClientConnection, then enrolls if
 * needed, and stores the resulting connection in the shared SetupOptions. Removal undoes the
 * registration, and QueueSelfRemoval hands deletion of a running uninstaller to a hidden
 * PowerShell script that waits for this process to exit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using FenroVik.Server;
using Microsoft.Win32;

namespace FenroVik.Setup
{
    public sealed class WindowsIntegration : ISetupWindows
    {
        /// <summary>
        /// Windows service name that HasServer looks for, StopServer stops and RemoveIntegration
        /// deletes through sc.exe.
        /// </summary>
        const string ServiceName = "FenroVikBackupServer";
        /// <summary>
        /// RemoveIntegration deletes an HTTPS certificate binding only when netsh's description of
        /// it contains this id, so a binding on the same port that lacks it is left alone.
        /// </summary>
        const string SslApplicationId = "{3d71a1a2-1427-46b0-a0cb-7713752f1b45}";

        public void CheckApplicationClosed(SetupPaths paths)
        {
            // Process names carry no extension, so a ProgramName such as "App.exe" is matched as
            // "App"; any running process with that name blocks setup.
            string processName = Path.GetFileNameWithoutExtension(paths.ProgramName);
            if (Process.GetProcessesByName(processName).Any())
                throw new InvalidOperationException("Close " + processName + " before continuing. Keep your PowerShell or remote-access session open.");
        }

        public void ProtectDirectory(string path)
        {
            SafeIO.SecureDirectory(path);
        }

        /// <summary>
        /// Scans all installed services by name so callers can skip service work when the service
        /// is absent, rather than letting ServiceController fail on a name that does not exist.
        /// </summary>
        static bool HasServer()
        {
            return ServiceController.GetServices().Any(x => x.ServiceName == ServiceName);
        }

        public void StopServer()
        {
            if (!HasServer()) return;
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                // An already stopped service returns at once, because calling Stop on it would
                // throw.
                if (controller.Status == ServiceControllerStatus.Stopped) return;
                controller.Stop();
                // WaitForStatus throws a timeout exception if the service has not stopped within
                // 45 seconds.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
            }
        }

        /// <summary>
        /// Builds one argument in the Windows command-line convention. Backslashes are counted and
        /// held back: before a quote each is doubled and one more escapes the quote, so a\"b
        /// becomes "a\\\"b". Before any other character they are written unchanged. At the end they
        /// are doubled, so C:\dir\ becomes "C:\dir\\". Every result is wrapped in quotes, and an
        /// empty value becomes "".
        /// </summary>
        public static string Quote(string value)
        {
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') slashes++;
                else if (c == '"')
                {
                    result.Append('\\', slashes * 2 + 1);
                    result.Append('"');
                    slashes = 0;
                }
                else
                {
                    result.Append('\\', slashes);
                    slashes = 0;
                    result.Append(c);
                }
            }
            result.Append('\\', slashes * 2);
            result.Append('"');
            return result.ToString();
        }

        /// <summary>
        /// Starts a hidden process and merges stdout and stderr lines into one buffer in the order
        /// they arrive, passing each line to progress when given. Callers that pass failureThrows
        /// false get the text back whatever the exit code; RemoveIntegration uses this for a query
        /// that can fail when nothing matches.
        /// </summary>
        static string Run(string executable, string[] args, Action<string> progress, bool failureThrows)
        {
            ProcessStartInfo start = new ProcessStartInfo(executable, string.Join(" ", args.Select(Quote))) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            StringBuilder output = new StringBuilder();
            using (Process process = new Process { StartInfo = start })
            {
                // The two handlers run on thread-pool threads and can fire at the same time, so
                // appends to the shared builder are locked.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); if (progress != null) progress(e.Data); } };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (output) output.AppendLine(e.Data); if (progress != null) progress(e.Data); } };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waiting without a timeout after BeginOutputReadLine also waits for the
                // redirected streams to reach end of file, so output holds every line before it is
                // read below.
                process.WaitForExit();
                if (failureThrows && process.ExitCode != 0) throw new InvalidOperationException("The Windows setup step failed. " + output);
            }
            return output.ToString();
        }

        public void ConfigureServer(string script, SetupPaths paths, SetupOptions options, Action<string> progress)
        {
            // Uses the full path to Windows PowerShell under the system folder, rather than a name
            // looked up on the search path.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // The port is formatted with the invariant culture so no culture-specific characters
            // reach the script. A non-zero exit throws with the script's whole output.
            Run(powershell, new[] {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script,
                "-PublicIP", options.PublicIp,
                "-Port", options.Port.ToString(CultureInfo.InvariantCulture),
                "-InstallDirectory", paths.InstallDirectory,
                "-StateDirectory", paths.StateDirectory,
                "-StorageDirectory", options.DataRoot,
                "-SkipMailPrompt"
            }, progress, true);
        }

        public void SaveActiveClientSettings(SetupPaths paths, ClientSettings settings)
        {
            ClientOperations.SaveSettings(paths.StateDirectory, settings);
        }

        /// <summary>
        /// Takes one of two paths. With a saved connection, it queries status using the stored
        /// access key, and readiness needs both storage and the sending account. Without one, it
        /// needs the imported setup profile and asks that endpoint, pinned by certificate hash, to
        /// check the setup key. In that path alert recipients are checked only once the server
        /// reports ready.
        /// </summary>
        public static SetupConnectionResult CheckClientConnection(SetupOptions options)
        {
            if (options.Connection != null)
            {
                ClientSettings existing = ConnectionSettings(options.Connection);
                CloudStatus resumeStatus = new CloudClient(existing).Status(CancellationToken.None);
                options.ValidateAlertRecipients(resumeStatus.Profile.CompanyEmail);
                return new SetupConnectionResult {
                    Ready = resumeStatus.Ready && resumeStatus.MailReady,
                    MailReady = resumeStatus.MailReady,
                    StorageWritable = resumeStatus.Ready,
                    CompanyEmail = resumeStatus.Profile.CompanyEmail,
                    Message = "Secure server connection and store access key verified. Sending account is configured."
                };
            }
            if (options.SetupProfile == null) throw new InvalidOperationException("Import the technician's server setup profile first.");
            ClientSettings pending = new ClientSettings { Endpoint = options.SetupProfile.Endpoint, CertificateSha256 = options.SetupProfile.CertificateSha256 };
            try
            {
                SetupConnectionResult result = new CloudClient(pending).CheckEnrollment(options.SetupProfile.SetupKey, CancellationToken.None);
                if (result.Ready) options.ValidateAlertRecipients(result.CompanyEmail);
                return result;
            }
            catch (FileNotFoundException)
            {
                // A FileNotFoundException from the enrollment check is turned into this
                // instruction to run the server setup.
                throw new InvalidOperationException("Run the current server EXE setup once to enable automatic client registration.");
            }
        }

        static ClientSettings ConnectionSettings(Enrolment connection)
        {
            return new ClientSettings {
                Endpoint = connection.Endpoint.TrimEnd('/'),
                StoreId = connection.StoreId,
                CertificateSha256 = connection.CertificateSha256,
                ProtectedAccessKey = SafeIO.Protect(connection.AccessKey)
            };
        }

        /// <summary>
        /// Fails unless CheckClientConnection reports ready, so enrollment only happens after the
        /// setup key and sending account have passed. Afterward it checks the stored connection
        /// again with its new access key, and copies the company email into options.Connection.
        /// </summary>
        public void PrepareClientConnection(SetupPaths paths, SetupOptions options, Action<string> progress)
        {
            SetupConnectionResult check = CheckClientConnection(options);
            if (!check.Ready) throw new InvalidOperationException(check.Message ?? "Server connection or sending-account setup is incomplete.");
            if (options.Connection == null)
            {
                if (progress != null) progress("Registering the customer and creating the server folder...");
                // The enrollment request is saved in the state directory before enrolling.
                string requestPath = Path.Combine(paths.StateDirectory, "installation-request.json");
                EnrollmentRequest request = File.Exists(requestPath) ? SafeIO.Read<EnrollmentRequest>(requestPath) : new EnrollmentRequest();
                // A saved RequestId is reused only when the customer name and email are unchanged,
                // so repeated runs for the same customer send the same id. A new customer or a
                // missing id gets a new GUID of 32 hex digits.
                if (request.CustomerName != options.CustomerName || request.CustomerEmail != options.CustomerEmail || string.IsNullOrEmpty(request.RequestId))
                    request.RequestId = Guid.NewGuid().ToString("N");
                request.CustomerName = options.CustomerName;
                request.CustomerEmail = options.CustomerEmail;
                request.MachineName = Environment.MachineName;
                request.KeepCount = options.KeepCount;
                request.Time = options.Time;
                request.TimeZoneId = TimeZoneInfo.Local.Id;
                SafeIO.Write(requestPath, request);
                // SetupProfile is non-null here, because CheckClientConnection throws when both
                // Connection and SetupProfile are null.
                ClientSettings pending = new ClientSettings { Endpoint = options.SetupProfile.Endpoint, CertificateSha256 = options.SetupProfile.CertificateSha256 };
                options.Connection = new CloudClient(pending).Enroll(options.SetupProfile.SetupKey, request, CancellationToken.None);
            }
            CloudStatus registered = new CloudClient(ConnectionSettings(options.Connection)).Status(CancellationToken.None);
            if (!registered.Ready || !registered.MailReady) throw new InvalidOperationException("The registered customer's connection could not be verified.");
            options.Connection.CompanyEmail = registered.Profile.CompanyEmail;
            if (progress != null) progress("Customer registered. Secure store connection confirmed.");
        }

        static string RegistryName(SetupPaths paths)
        {
            // The key name ends in Server or Client, so each role has its own Add/Remove Programs
            // entry.
            return "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\FenroVik.BackupUtility." + (paths.Server ? "Server" : "Client");
        }

        static RegistryKey SoftwareHive()
        {
            // On 64-bit Windows this opens the 64-bit view, so a 32-bit process writes the native
            // Uninstall key instead of the redirected WOW6432Node copy.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        static string ShortcutPath(SetupPaths paths)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), paths.DisplayName + ".lnk");
        }

        public void RegisterApplication(SetupPaths paths)
        {
            // The path is quoted because the install directory may contain spaces; the flag
            // follows outside the quotes.
            string uninstall = Quote(Path.Combine(paths.InstallDirectory, "Uninstall.exe")) + " --uninstall";
            using (RegistryKey hive = SoftwareHive())
            using (RegistryKey key = hive.CreateSubKey(RegistryName(paths)))
            {
                key.SetValue("DisplayName", paths.DisplayName);
                key.SetValue("DisplayVersion", "1.0.4");
                key.SetValue("Publisher", "FenroVik Ltd.");
                key.SetValue("InstallLocation", paths.InstallDirectory);
                key.SetValue("DisplayIcon", Path.Combine(paths.InstallDirectory, paths.ProgramName));
                key.SetValue("UninstallString", uninstall);
                // These two DWORD flags hide the Modify and Repair buttons in Add/Remove Programs.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            // The shortcut is made through the WScript.Shell COM object; the finally block
            // releases both COM objects even if saving fails.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = null;
            try
            {
                shortcut = shell.CreateShortcut(ShortcutPath(paths));
                shortcut.TargetPath = Path.Combine(paths.InstallDirectory, paths.ProgramName);
                shortcut.WorkingDirectory = paths.InstallDirectory;
                shortcut.Description = paths.DisplayName;
                shortcut.Save();
            }
            finally
            {
                if (shortcut != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Uses the Task Scheduler COM API on the root folder. Each named task that is queued
        /// (state 2) or running (state 4) is stopped.
        /// </summary>
        static void StopClientTasks()
        {
            dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            string[] defaultTasks = new[] { "FenroVik Backup Utility", "FenroVik Backup Utility Retry" };
            try
            {
                foreach (string taskName in defaultTasks)
                {
                    dynamic task = null;
                    try
                    {
                        task = folder.GetTask(taskName);
                        int taskState = (int)task.State;
                        if (taskState == 4 || taskState == 2) task.Stop(0);
                    }
                    catch (COMException exception)
                    {
                        // Only these two HRESULTs are tolerated, among them 0x80070002, the Win32
                        // file-not-found error that a missing task raises; any other COM error is
                        // rethrown after the task object is released.
                        if (exception.ErrorCode != unchecked((int)0x80070002)
                            && exception.ErrorCode != unchecked((int)0x8004130F)) throw;
                    }
                    finally
                    {
                        if (task != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task);
                    }
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service);
            }
        }

        /// <summary>
        /// The server branch stops and deletes the service, removes the HTTPS binding and the
        /// firewall rule for the port in server.json, and skips both when that file or its URL is
        /// missing or invalid. The client branch turns the schedule off and stops the tasks. Both
        /// branches then delete the shortcut and the Add/Remove Programs key, and DeleteSubKeyTree
        /// with false does not throw when the key is absent.
        /// </summary>
        public void RemoveIntegration(SetupPaths paths, Action<string> progress)
        {
            if (paths.Server)
            {
                StopServer();
                // The service is checked again after stopping, and sc.exe delete runs only when it
                // still exists, so a second uninstall does not fail.
                if (HasServer()) Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), new[] { "delete", ServiceName }, progress, true);
                string configPath = Path.Combine(paths.StateDirectory, "server.json");
                if (File.Exists(configPath))
                {
                    ServerConfig config = SafeIO.Read<ServerConfig>(configPath);
                    Uri url;
                    if (Uri.TryCreate(config.PublicUrl, UriKind.Absolute, out url))
                    {
                        string binding = "ipport=0.0.0.0:" + url.Port;
                        string certificate = Run("netsh.exe", new[] { "http", "show", "sslcert", binding }, null, false);
                        if (certificate.IndexOf(SslApplicationId, StringComparison.OrdinalIgnoreCase) >= 0)
                            Run("netsh.exe", new[] { "http", "delete", "sslcert", binding }, progress, true);
                        // A GUID in the file name keeps concurrent runs from sharing a script; the
                        // finally below deletes it whether or not PowerShell succeeds.
                        string script = Path.Combine(Path.GetTempPath(), "FenroVik-Firewall-" + Guid.NewGuid().ToString("N") + ".ps1");
                        // The rule name is derived from the port; for port 443 it is 'FenroVik
                        // Backup HTTPS 443'. A missing rule is ignored, but any removal error
                        // stops the script and gives a non-zero exit, which Run turns into an
                        // exception.
                        File.WriteAllText(script, "$ErrorActionPreference='Stop'\r\nGet-NetFirewallRule -DisplayName 'FenroVik Backup HTTPS " + url.Port + "' -ErrorAction SilentlyContinue | Remove-NetFirewallRule\r\n", Encoding.UTF8);
                        try { Run("powershell.exe", new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script }, progress, true); }
                        finally { File.Delete(script); }
                    }
                }
            }
            else
            {
                ClientSettings settings = ClientSettings.Load(paths.StateDirectory);
                bool hadSchedule = settings.ScheduleEnabled;
                // The disabled schedule is saved locally before contacting the server, so it holds
                // even when the server cannot be reached.
                settings.ScheduleEnabled = false;
                settings.Save(paths.StateDirectory);
                // The server is told only when a schedule had been enabled and an endpoint exists;
                // a failure there is reported through progress and does not stop removal.
                if (hadSchedule && !string.IsNullOrWhiteSpace(settings.Endpoint))
                {
                    try { new CloudClient(settings).Configure(settings.Profile(), settings.CloudKeepCount, CancellationToken.None); }
                    catch
                    {
                        if (progress != null) progress("The server could not be reached. Pause this customer's monitoring in Server Manager to prevent missed-backup notices.");
                    }
                }
                StopClientTasks();
                WindowsTasks.Remove();
            }
            string shortcut = ShortcutPath(paths);
            if (File.Exists(shortcut)) File.Delete(shortcut);
            using (RegistryKey arp = SoftwareHive()) arp.DeleteSubKeyTree(RegistryName(paths), false);
        }

        public void QueueSelfRemoval(SetupPaths paths, string currentExecutable)
        {
            string uninstallProgram = Path.Combine(paths.InstallDirectory, "Uninstall.exe");
            // SafeIO.NoLinks runs on the uninstaller path before anything compares or deletes it.
            SafeIO.NoLinks(uninstallProgram);
            // When another executable is running removal, the uninstaller is not in use and is
            // deleted directly. Otherwise it is the running image and cannot delete itself.
            if (!string.Equals(Path.GetFullPath(uninstallProgram), Path.GetFullPath(currentExecutable), StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(uninstallProgram)) File.Delete(uninstallProgram);
                return;
            }
            string script = Path.Combine(Path.GetTempPath(), "FenroVik-Uninstall-" + Guid.NewGuid().ToString("N") + ".ps1");
            // Escapes for a PowerShell single-quoted literal by doubling apostrophes, so C:\It's
            // becomes 'C:\It''s'.
            Func<string, string> quote = value => "'" + value.Replace("'", "''") + "'";
            // The script waits for this process id to exit, then deletes the uninstaller and its
            // .bak copies. It removes the install directory only if it is empty, non-recursively,
            // and finally deletes itself. SilentlyContinue lets each step run even if an earlier
            // one failed.
            File.WriteAllText(script,
                "$ErrorActionPreference='SilentlyContinue'\r\n" +
                "Wait-Process -Id " + Process.GetCurrentProcess().Id + "\r\n" +
                "Remove-Item -LiteralPath " + quote(uninstallProgram) + " -Force\r\n" +
                "Get-ChildItem -LiteralPath " + quote(paths.InstallDirectory) + " -Filter 'Uninstall.exe.before-*.bak' -File | Remove-Item -Force\r\n" +
                "if ((Test-Path -LiteralPath " + quote(paths.InstallDirectory) + ") -and @(Get-ChildItem -LiteralPath " + quote(paths.InstallDirectory) + " -Force).Count -eq 0) { [IO.Directory]::Delete(" + quote(paths.InstallDirectory) + ",$false) }\r\n" +
                "Remove-Item -LiteralPath " + quote(script) + " -Force\r\n", Encoding.UTF8);
            // The script is started and not waited for, so this process can exit and let
            // Wait-Process return.
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
