/*
 * Command-line entry for the backup server. Main resolves the settings root, then runs the first
 * matching flag in a fixed order: setup, mail credentials, adding a store, relocating storage,
 * status, Windows service or console mode. Both hosting modes build the host through CreateHost,
 * which finishes any interrupted storage move before server.json is read. Any exception prints its
 * message and exits with 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;

namespace FenroVik.Server
{
    public sealed class BackupServerService:ServiceBase
    {
        /// <summary>
        /// host stays null if CreateHost fails in OnStart, which is why OnStop checks it before
        /// disposing.
        /// </summary>
        private readonly string root; private ServerHost host;
        public BackupServerService(string root){this.root=root;ServiceName="FenroVikBackupServer";CanStop=true;AutoLog=true;}
        protected override void OnStart(string[] args)
        {
            host=ServerProgram.CreateHost(root);
            host.Start();
        }
        protected override void OnStop(){if(host!=null)host.Dispose();}
    }
    public static class ServerProgram
    {
        public static readonly string DefaultRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FenroVik","BackupServer");
        internal static ServerHost CreateHost(string root)
        {
            // Recovery runs first because it may rewrite DataRoot in server.json, which is read on
            // the next line.
            StorageMigration.Recover(root);
            return new ServerHost(root,SafeIO.Read<ServerConfig>(Path.Combine(root,"server.json")),new GmailTransport());
        }
        private static string Argument(string[] args,string name,string fallback)
        {
            // Returns the token after name, or fallback when name is absent or is the last token.
            // Example: {"--root"} alone yields the fallback.
            int index=Array.IndexOf(args,name);return index<0||index+1>=args.Length?fallback:args[index+1];
        }
        /// <summary>
        /// Reads a line without echo. Backspace drops the last character, other control keys are
        /// ignored, Enter ends input, and every space is removed from the result.
        /// </summary>
        private static string ReadSecret()
        {
            StringBuilder builder=new StringBuilder();ConsoleKeyInfo key;
            while((key=Console.ReadKey(true)).Key!=ConsoleKey.Enter)
            {
                if(key.Key==ConsoleKey.Backspace){if(builder.Length>0)builder.Length--;}
                else if(!char.IsControl(key.KeyChar))builder.Append(key.KeyChar);
            }
            Console.WriteLine();return builder.ToString().Replace(" ","");
        }
        public static int Main(string[] args)
        {
            // Sets the process-wide ServicePointManager protocol to TLS 1.2 before any command
            // runs.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // A relative --root is resolved against the current directory.
            string root=Path.GetFullPath(Argument(args,"--root",DefaultRoot));
            string configPath=Path.Combine(root,"server.json");
            try
            {
                // Flags are checked only for presence, so when several are given, only the first
                // in this order runs.
                if(args.Contains("--init"))
                {
                    SafeIO.SecureDirectory(root);
                    // An existing server.json is rewritten after EnsureSetupKey; the --public-url
                    // and --certificate-sha256 values are not applied to it.
                    if(File.Exists(configPath))
                    {
                        ServerConfig existing=SafeIO.Read<ServerConfig>(configPath);
                        existing.EnsureSetupKey();SafeIO.Write(configPath,existing);
                        Console.WriteLine("Existing server settings kept.");
                        return 0;
                    }
                    ServerConfig config=new ServerConfig();
                    config.PublicUrl=Argument(args,"--public-url",config.PublicUrl);
                    config.CertificateSha256=Argument(args,"--certificate-sha256","");
                    // Validate runs after the setup key is set and before the write, so a failed
                    // check leaves no file.
                    config.EnsureSetupKey();config.Validate();SafeIO.Write(configPath,config);
                    Console.WriteLine("Server settings created.");return 0;
                }
                if(args.Contains("--mail"))
                {
                    ServerConfig config=SafeIO.Read<ServerConfig>(configPath);
                    Console.Write("Gmail sender ["+config.MailUser+"]: ");
                    string sender=Console.ReadLine();
                    // A blank answer keeps the current sender or recipient; an entered one is
                    // trimmed and normalised.
                    if(!string.IsNullOrWhiteSpace(sender))config.MailUser=SafeIO.Email(sender.Trim());
                    Console.Write("FenroVik recipient ["+config.CompanyEmail+"]: ");
                    string recipient=Console.ReadLine();
                    if(!string.IsNullOrWhiteSpace(recipient))config.CompanyEmail=SafeIO.Email(recipient.Trim());
                    Console.Write("Gmail app password (hidden): ");string password=ReadSecret();
                    // A password shorter than 12 characters, after spaces are removed, is treated
                    // as no password.
                    if(password.Length<12)throw new InvalidOperationException("Enter the Gmail app password.");
                    // Both addresses are normalised again even when kept, and only the protected
                    // form of the password is saved.
                    config.MailUser=SafeIO.Email(config.MailUser);config.CompanyEmail=SafeIO.Email(config.CompanyEmail);config.ProtectedMailPassword=SafeIO.Protect(password);
                    config.Validate();SafeIO.Write(configPath,config);
                    Console.WriteLine("Gmail credentials encrypted and saved. Restart the backup service to apply changes.");
                    return 0;
                }
                if(args.Contains("--add-store"))
                {
                    // --name defaults to the store id; a missing id or email is passed on as an
                    // empty string.
                    string id=Argument(args,"--add-store",""),name=Argument(args,"--name",id),email=Argument(args,"--customer-email","");
                    ServerConfig config=SafeIO.Read<ServerConfig>(configPath);var engine=new ServerEngine(root,config,new GmailTransport());
                    Enrolment store=engine.AddStore(id,name,email);string file=engine.ExportConnection(store);
                    Console.WriteLine("Store created. Import this private connection file on the customer's POS:\r\n"+file+"\r\nTreat this file like a password. Do not email it unprotected.");
                    return 0;
                }
                if(args.Contains("--move-storage"))
                {
                    // The move requires the service to be stopped. An InvalidOperationException
                    // with an inner exception, as the controller raises when it cannot query the
                    // service, is swallowed so the move goes ahead. The exception thrown here has
                    // no inner exception, so it propagates.
                    using(ServiceController controller=new ServiceController("FenroVikBackupServer"))
                    {
                        try
                        {
                            if(controller.Status!=ServiceControllerStatus.Stopped)
                                throw new InvalidOperationException("Stop only the FenroVik backup service before relocating backup storage.");
                        }
                        catch(InvalidOperationException ex)
                        {
                            if(ex.InnerException==null)throw;
                        }
                    }
                    StorageMigration.MoveRoot(root,Argument(args,"--move-storage",""),Console.WriteLine);
                    // Settings are reread after the move so that DataRoot and the printed path
                    // show the new location; the engine built here is discarded.
                    ServerConfig config=SafeIO.Read<ServerConfig>(configPath);
                    new ServerEngine(root,config,new GmailTransport());
                    Console.WriteLine("Customer folders and backup storage are ready at "+config.DataRoot);
                    return 0;
                }
                if(args.Contains("--status"))
                {
                    ServerConfig config=SafeIO.Read<ServerConfig>(configPath);
                    ServerEngine engine=new ServerEngine(root,config,new GmailTransport());
                    Console.WriteLine("Endpoint: "+config.PublicUrl+"\r\nGmail configured: "+config.MailReady+
                        "\r\nPending email deliveries: "+engine.PendingEmails());
                    return 0;
                }
                if(args.Contains("--service"))
                {
                    // Blocks until the service manager stops the service.
                    ServiceBase.Run(new BackupServerService(root));return 0;
                }
                if(args.Contains("--console"))
                {
                    // Disposing the host after Enter closes the listener and the monitor timer.
                    using(ServerHost host=CreateHost(root))
                    {
                        host.Start();Console.WriteLine("FenroVik Backup Server is running. Press Enter to stop.");
                        Console.ReadLine();
                    }
                    return 0;
                }
                Console.WriteLine("FenroVik Backup Server 1.0.4\r\n--init | --mail | --add-store ID --name NAME --customer-email EMAIL | --status | --console | --service\r\nOptional: --root PATH");
                return 0;
            }
            catch(Exception ex){Console.Error.WriteLine(ex.Message);return 1;}
        }
    }
}
