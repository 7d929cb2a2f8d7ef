/*
 * Moves the server's backup data folder to a new path on the same drive and recovers from an
 * interrupted move. MoveRoot writes a journal, storage-move.json, in the settings root and the
 * same record as a marker inside the data folder. It then renames the folder, updates DataRoot and
 * marks the journal complete. Recover runs at host creation and before each move, and finishes the
 * settings update when the folder has already moved.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenroVik.Server
{
    public sealed class FolderOwner{public string StoreId{get;set;}}
    public sealed class RootMove
    {
        public string Source{get;set;}
        public string Target{get;set;}
        public string Id{get;set;}
        public bool Complete{get;set;}
    }
    public static class StorageMigration
    {
        private const string Marker=".fenrovik-storage-root.json";
        public static void Recover(string stateRoot)
        {
            string moveFile=Path.Combine(stateRoot,"storage-move.json");
            if(!File.Exists(moveFile))return;
            // A journal that is still incomplete means the process stopped somewhere between
            // writing it and marking it complete.
            RootMove move=SafeIO.Read<RootMove>(moveFile); if(move.Complete)return;
            string marker=Path.Combine(BackupEngine.FullPath(move.Target),Marker);
            SafeIO.NoLinks(marker);
            // The rename is known to have happened only when the source is gone and the marker in
            // the target carries this move's id. If the source still exists, nothing changes.
            if(!Directory.Exists(move.Source)&&File.Exists(marker)&&SafeIO.Read<RootMove>(marker).Id==move.Id)
            {
                string path=Path.Combine(stateRoot,"server.json");
                ServerConfig config=SafeIO.Read<ServerConfig>(path); config.DataRoot=move.Target; config.Validate(); SafeIO.Write(path,config);
                move.Complete=true; SafeIO.Write(moveFile,move);
            }
        }
        public static void MoveRoot(string stateRoot,string requested,Action<string> progress)
        {
            stateRoot=BackupEngine.FullPath(stateRoot);
            // The lease is held for the whole move, including recovery of any earlier one.
            using(new RunLease(stateRoot))
            {
                Recover(stateRoot);
                string configPath=Path.Combine(stateRoot,"server.json");
                ServerConfig oldConfig=SafeIO.Read<ServerConfig>(configPath);
                string source=BackupEngine.FullPath(oldConfig.DataRoot),target=BackupEngine.FullPath(requested);
                SafeIO.NoLinks(source);SafeIO.NoLinks(target);
                // The same path, ignoring case, means there is nothing to move.
                if(string.Equals(source,target,StringComparison.OrdinalIgnoreCase))return;
                if(SafeIO.IsUnder(target,source)||SafeIO.IsUnder(source,target)||SafeIO.IsUnder(stateRoot,source)||SafeIO.IsUnder(stateRoot,target)||SafeIO.IsUnder(target,stateRoot))throw new InvalidOperationException("Backup storage roots must be separate and must not contain the server settings folder.");
                if(source==Path.GetPathRoot(source)||target==Path.GetPathRoot(target))throw new InvalidOperationException("Choose a dedicated backup folder, not a drive root.");
                // Directory.Move renames within a volume and cannot cross drives.
                if(!string.Equals(Path.GetPathRoot(source),Path.GetPathRoot(target),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Automatic storage relocation currently requires the source and destination on the same drive.");
                if(Directory.Exists(target)&&Directory.GetFileSystemEntries(target).Length>0)throw new IOException("The new storage root is not empty. No existing folder was overwritten.");
                if(File.Exists(target))throw new IOException("The new storage path is a file.");
                Directory.CreateDirectory(source);CheckTree(source);
                RootMove move=new RootMove{Source=source,Target=target,Id=Guid.NewGuid().ToString("N")};
                SafeIO.Write(Path.Combine(stateRoot,"storage-move.json"),move);
                // The marker travels with the folder, so Recover can match this rename by id and
                // ignore a stale marker from another move.
                SafeIO.Write(Path.Combine(source,Marker),move);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // An empty target folder is removed because Directory.Move needs a destination
                // that does not exist. The non-recursive delete fails if anything appeared there
                // meanwhile.
                if(Directory.Exists(target))Directory.Delete(target,false);
                Directory.Move(source,target);
                if(progress!=null)progress("Moved backup storage to "+target);
                oldConfig.DataRoot=target;oldConfig.Validate();SafeIO.Write(configPath,oldConfig);
                move.Complete=true;SafeIO.Write(Path.Combine(stateRoot,"storage-move.json"),move);
            }
        }
        /// <summary>
        /// Walks the tree depth-first with an explicit stack, checking each entry with
        /// SafeIO.NoLinks before descending into directories.
        /// </summary>
        private static void CheckTree(string directory)
        {
            Stack<string> pending=new Stack<string>();pending.Push(directory);
            while(pending.Count>0)
            {
                string current=pending.Pop();
                foreach(string item in Directory.GetFileSystemEntries(current))
                {
                    SafeIO.NoLinks(item);if(Directory.Exists(item))pending.Push(item);
                }
            }
        }
    }
}
