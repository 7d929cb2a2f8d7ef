/*
 * Provides the file operations used during setup. Copy replaces a file through a temporary file,
 * keeping one backup of the original. ExtractPayload unpacks the embedded payload ZIP into a new
 * temp folder. RemoveTemporaryPayload deletes only folders that match that temp-folder naming.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace FenroVik.Setup
{
    public static class SetupFiles
    {
        public static void Copy(string source,string destination,bool backup)
        {
            source=Path.GetFullPath(source); destination=Path.GetFullPath(destination);
            SafeIO.NoLinks(source); SafeIO.NoLinks(destination);
            // Copying a file onto itself is skipped.
            if(string.Equals(source,destination,StringComparison.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var before=destination+".before-1.0.4.bak";
            // A backup is made only once, so repeated installs keep the first original rather than
            // overwriting it.
            if(backup&&File.Exists(destination)&&!File.Exists(before))File.Copy(destination,before,false);
            // The temp file sits beside the destination, so Replace or Move stays within one
            // directory. Flush(true) writes it to disk before the swap. The finally block deletes
            // a leftover temp file after a failure.
            var temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{using(var input=File.OpenRead(source))using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}
                if(File.Exists(destination))File.Replace(temp,destination,null);
                else File.Move(temp,destination);
            }finally{if(File.Exists(temp))File.Delete(temp);}
        }

        public static string ExtractPayload()
        {
            // The random folder name carries the prefix that RemoveTemporaryPayload requires.
            var root=Path.Combine(Path.GetTempPath(),"FenroVik-Setup-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("FenroVik.SetupPayload.zip"))
            {
                if(stream==null)throw new InvalidOperationException("This installer has no application payload.");
                using(var archive=new ZipArchive(stream,ZipArchiveMode.Read))
                {
                    foreach(var entry in archive.Entries)
                    {
                        var target=Path.GetFullPath(Path.Combine(root,entry.FullName.Replace('/','\\')));
                        // Entries are rejected if they resolve outside root, contain "." or ".."
                        // segments, or contain a colon, for example "Server/../x.exe".
                        if(!SafeIO.IsUnder(target,root)||entry.FullName.Split('/').Any(x=>x==".."||x==".")||entry.FullName.Contains(":"))throw new InvalidDataException("The installer contains an unsafe file path.");
                        // A name ending in "/" is a directory entry.
                        if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(target);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // CreateNew fails if the file already exists, such as with a duplicate
                            // entry.
                            using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);
                        }
                    }
                }
            }
            return root;
        }

        public static void RemoveTemporaryPayload(string path)
        {
            var full=Path.GetFullPath(path);
            // The trailing backslash prevents a sibling folder such as "Temp2" from passing the
            // prefix test for "Temp".
            var temp=Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\')+"\\";
            if(!full.StartsWith(temp,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(full).StartsWith("FenroVik-Setup-",StringComparison.Ordinal))throw new InvalidOperationException("Unexpected installer temporary path.");
            Directory.Delete(full,true);
        }
    }
}
