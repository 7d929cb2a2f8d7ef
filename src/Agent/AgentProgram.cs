using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenroVik
{
    /// <summary>
    /// The background agent that the Windows tasks start: --scheduled runs a backup and --retry
    /// retries pending uploads and queued reports.
    /// </summary>
    public static class AgentProgram
    {
        public static int Main(string[] args)
        {
            // Falls back to DefaultRoot when --root is absent or is the last argument.
            int index = Array.IndexOf(args, "--root");
            string root = Path.GetFullPath(index < 0 || index + 1 >= args.Length ? Product.DefaultRoot : args[index + 1]);
            try
            {
                if (args.Contains("--scheduled"))
                {
                    BackupResult result = ClientOperations.Run(root, ClientSettings.Load(root), Console.WriteLine, CancellationToken.None);
                    Console.WriteLine(result.Status + ". " + result.Message);
                    return result.Status == "Failed" || result.Status == "Cancelled" ? 1 : 0;
                }
                if (args.Contains("--retry"))
                {
                    Console.WriteLine(ClientOperations.Retry(root, ClientSettings.Load(root), Console.WriteLine, CancellationToken.None));
                    return 0;
                }
                Console.WriteLine("FenroVik Backup Agent 1.0.4\r\n--scheduled | --retry\r\nOptional: --root PATH");
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
    }
}
