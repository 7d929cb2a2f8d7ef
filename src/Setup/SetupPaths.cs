/*
 * Supplies installer paths and names, each switched between the server and client product by the
 * Server flag. Defaults places the install under Program Files\FenroVik and uses each product's
 * default state root.
 */
using System;
using System.IO;
using FenroVik.Server;

namespace FenroVik.Setup
{
    public sealed class SetupPaths
    {
        public bool Server{get;set;}
        public string InstallDirectory{get;set;}
        public string StateDirectory{get;set;}
        public string ProgramName{get{return Server?"FenroVik Backup Server Manager.exe":"FenroVik Backup Utility.exe";}}
        public string DisplayName{get{return Server?"FenroVik Backup Server":"FenroVik Backup Utility";}}
        /// <summary>
        /// Only Defaults fills InstallDirectory and StateDirectory; a bare instance leaves them
        /// null.
        /// </summary>
        public static SetupPaths Defaults(bool server)
        {
            return new SetupPaths
            {
                Server=server,
                InstallDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"FenroVik",server?"BackupServer":"BackupUtility"),
                StateDirectory=server?ServerProgram.DefaultRoot:Product.DefaultRoot
            };
        }
    }
}
