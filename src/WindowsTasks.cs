/*
 * Manages two Task Scheduler tasks in the root folder through the Schedule.Service COM object: a
 * main scheduled run and a retry run, both executing one agent executable. InstallWorker copies
 * the agent out of an embedded resource. Xml builds each task definition, and Register writes both
 * tasks and reads them back to confirm them. Capture and Restore form a snapshot pair that keeps
 * each task's XML, or null when it is absent, so state saved beforehand can be put back. Every COM
 * object obtained here is released with FinalReleaseComObject in a finally block.
 */
using System;
using System.Xml.Linq;

namespace FenroVik
{
    public static class WindowsTasks
    {
        /// <summary>
        /// Order matters here: index 0 is the main task and index 1 the retry task, because
        /// Register decides retry by index, and Summary reads only the first name.
        /// </summary>
        private static readonly string[] Names = new string[] { "FenroVik Backup Utility", "FenroVik Backup Utility Retry" };

        /// <summary>
        /// Connects with no arguments; the caller owns the returned object and must release it,
        /// along with any folder taken from it.
        /// </summary>
        private static object Connect() { dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")); service.Connect(); return service; }

        /// <summary>
        /// Callers treat these HResults as a normal absent task and rethrow or report any other
        /// failure.
        /// </summary>
        internal static bool TaskMissing(Exception error) { return error.HResult == unchecked((int)0x80070002) || error.HResult == unchecked((int)0x8004130F); }

        public static System.Collections.Generic.Dictionary<string, string> Capture()
        {
            dynamic service = Connect(), folder = service.GetFolder(@"\"); var captured = new System.Collections.Generic.Dictionary<string, string>();
            // A missing task is stored as null rather than skipped, so Restore later deletes a
            // task that did not exist at capture time; any other failure ends the capture.
            try { foreach (string name in Names) { try { dynamic task = folder.GetTask(name); captured[name] = (string)task.Xml; System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task); }
                        catch (Exception error) { if (!TaskMissing(error)) throw; captured[name] = null; } } return captured; }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        }

        public static string Summary()
        {
            // These start as null so the finally block releases only what was actually obtained
            // before a failure.
            dynamic service = null, folder = null, task = null;
            // Never throws for scheduler errors: the catch turns a missing task into a fixed
            // message and any other failure into text carrying its message.
            try {
                service = Connect(); folder = service.GetFolder(@"\"); task = folder.GetTask("FenroVik Backup Utility");
                if (!(bool)task.Enabled) return "Windows task is disabled";
                // ToString gets no culture, so the day, month and AM/PM names follow the current
                // culture.
                return "Next Windows run: " + ((System.DateTime)task.NextRunTime).ToString("ddd, MMM d, yyyy 'at' h:mm tt");
            } catch (Exception error) { return TaskMissing(error) ? "Windows task not installed" : "Windows task status unavailable: " + error.Message; }
            finally { if (task != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task); if (folder != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder); if (service != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        }

        public static string InstallWorker(string root)
        {
            // The returned path is what Register later stores and checks as the task command.
            string dir = System.IO.Path.Combine(root, "agent", "1.0.4"); SafeIO.SecureDirectory(dir);
            string target = System.IO.Path.Combine(dir, "FenroVik.BackupAgent.exe"); SafeIO.NoLinks(target);
            using (System.IO.Stream input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FenroVik.BackupAgent.exe"))
            {
                if (input == null) throw new InvalidOperationException("This build does not contain the background backup agent.");
                // Copying to a unique temporary name opened with CreateNew leaves any existing
                // agent untouched until the copy is complete and flushed to disk.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { using (var output = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                    // When the hashes match, the existing agent stays and the finally block
                    // discards the copy; otherwise Replace or Move consumes the temporary file,
                    // leaving nothing to delete.
                    if (System.IO.File.Exists(target)) { if (SafeIO.Hash(target, System.Threading.CancellationToken.None) == SafeIO.Hash(temp, System.Threading.CancellationToken.None)) return target; System.IO.File.Replace(temp, target, null); }
                    else System.IO.File.Move(temp, target);
                } finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            }
            return target;
        }

        public static string Xml(ClientSettings settings, string executable, bool retry)
        {
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            // settings.Time must match hh:mm, so a value of 02:30 gives today at 02:30, and any
            // other shape throws a FormatException.
            var start = DateTime.Today.Add(TimeSpan.ParseExact(settings.Time, @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture));
            var triggers = new XElement(ns + "Triggers");
            if (retry)
            {
                // The retry task starts at 00:05 today and repeats every 30 minutes, and also runs
                // five minutes after boot; settings.Time and Frequency do not affect it.
                triggers.Add(new XElement(ns + "TimeTrigger", new XElement(ns + "Repetition", new XElement(ns + "Interval", @"PT30M")), new XElement(ns + "StartBoundary", DateTime.Today.ToString(@"yyyy-MM-dd") + @"T00:05:00"), new XElement(ns + "Enabled", true)));
                triggers.Add(new XElement(ns + "BootTrigger", new XElement(ns + "Enabled", true), new XElement(ns + "Delay", @"PT5M")));
            }
            else
            {
                var calendar = new XElement(ns + "CalendarTrigger", new XElement(ns + "StartBoundary", start.ToString(@"yyyy-MM-dd'T'HH:mm:ss")), new XElement(ns + "Enabled", true));
                // Only the exact string Weekly selects days of the week; any other value falls
                // through to a daily schedule.
                if (settings.Frequency == @"Weekly")
                {
                    string[] names = new string[] { @"Sunday", @"Monday", @"Tuesday", @"Wednesday", @"Thursday", @"Friday", @"Saturday" };
                    // WeekDays is a bitmask from bit 0 for Sunday to bit 6 for Saturday, so 5
                    // (binary 101) emits empty Sunday and Tuesday elements.
                    calendar.Add(new XElement(ns + "ScheduleByWeek", new XElement(ns + "WeeksInterval", 1), new XElement(ns + "DaysOfWeek", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(names, (name, index) => (settings.WeekDays & (1 << index)) != 0), name => new XElement(ns + name)))));
                }
                else calendar.Add(new XElement(ns + "ScheduleByDay", new XElement(ns + "DaysInterval", 1)));
                triggers.Add(calendar);
            }
            // Both tasks run as the system principal at the highest run level and ignore a new
            // start while one is running. They run on battery, stop after one day, and take
            // catch-up and wake behaviour from settings.
            return new XDocument(new XElement(ns + "Task", new XAttribute("version", @"1.2"),
                new XElement(ns + "RegistrationInfo", new XElement(ns + "Author", "FenroVik Ltd."), new XElement(ns + "Description", retry ? "Retries verified cloud backups and queued failure reports." : "Creates and verifies a local ZIP, then uploads it to FenroVik Cloud.")),
                triggers,
                new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", @"System"), new XElement(ns + "UserId", @"S-1-5-18"), new XElement(ns + "RunLevel", @"HighestAvailable"))),
                new XElement(ns + "Settings", new XElement(ns + "MultipleInstancesPolicy", @"IgnoreNew"), new XElement(ns + "DisallowStartIfOnBatteries", false), new XElement(ns + "StopIfGoingOnBatteries", false), new XElement(ns + "StartWhenAvailable", settings.CatchUp),
                    new XElement(ns + "RunOnlyIfNetworkAvailable", false), new XElement(ns + "Enabled", true), new XElement(ns + "Hidden", false), new XElement(ns + "WakeToRun", settings.Wake),
                    new XElement(ns + "ExecutionTimeLimit", @"P1D"), new XElement(ns + "Priority", 7)),
                new XElement(ns + "Actions", new XAttribute("Context", @"System"), new XElement(ns + "Exec", new XElement(ns + "Command", executable), new XElement(ns + "Arguments", retry ? "--retry" : "--scheduled"), new XElement(ns + "WorkingDirectory", System.IO.Path.GetDirectoryName(executable)))))).ToString();
        }

        public static void Register(ClientSettings settings, string worker)
        {
            dynamic service = Connect(), folder = service.GetFolder(@"\");
            try {
                // The retry flag is derived from the position in Names, and the user id passed
                // here matches the principal written by Xml.
                for (int index = 0; index < Names.Length; index++) { string name = Names[index]; bool retry = index == 1; dynamic task = folder.RegisterTask(name, Xml(settings, worker, retry), 6, @"S-1-5-18", null, 5, null); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task);
                    dynamic registered = folder.GetTask(name);
                    // Reading the task back checks what the scheduler stored rather than what was
                    // sent; Single throws unless exactly one Exec action is present.
                    try { var document = XDocument.Parse((string)registered.Xml); XNamespace ns = document.Root.Name.Namespace; var exec = System.Linq.Enumerable.Single(document.Descendants(ns + @"Exec"));
                        // The command is compared ignoring case and the arguments exactly, and the
                        // agent file must still exist; a failure on the main task stops the loop
                        // before the retry task is registered.
                        if (!(bool)registered.Enabled || !StringComparer.OrdinalIgnoreCase.Equals((string)exec.Element(ns + @"Command"), worker) || (string)exec.Element(ns + @"Arguments") != (retry ? "--retry" : "--scheduled") || !System.IO.File.Exists(worker)) throw new InvalidOperationException("Windows could not confirm the enabled task and agent for " + name + ".");
                        // Only the main task is checked here; a next run year below 2000 is taken
                        // to mean no run was scheduled.
                        if (!retry && ((System.DateTime)registered.NextRunTime).Year < 2000) throw new InvalidOperationException(@"Windows registered the backup task without a next run time.");
                    } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(registered); }
                }
            } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        }

        public static void Remove()
        {
            dynamic service = Connect(), folder = service.GetFolder(@"\");
            // Deleting a task that is already gone is not an error, so Remove can run again; any
            // other failure stops before later names.
            try { foreach (string name in Names) { try { folder.DeleteTask(name, 0); } catch (Exception error) { if (!TaskMissing(error)) throw; } } }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        }

        public static void Restore(System.Collections.Generic.Dictionary<string, string> tasks)
        {
            dynamic service = Connect(), folder = service.GetFolder(@"\");
            // Each captured entry is put back: null deletes the task, tolerating its absence, and
            // XML re-registers the saved definition with the same arguments that Register uses.
            try { foreach (var item in tasks) { if (item.Value == null) { try { folder.DeleteTask(item.Key, 0); } catch (Exception error) { if (!TaskMissing(error)) throw; } }
                    else { dynamic task = folder.RegisterTask(item.Key, item.Value, 6, @"S-1-5-18", null, 5, null); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(task); } }
            } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(folder); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        }
    }
}
