// Stand-in for the Gmail SMTP server that GmailTransport sends through. It listens on
// 127.0.0.1:587, offers STARTTLS with the certificate for localhost that
// `stubs/make-certificate.sh PORT --trust FOLDER` makes (FOLDER/localhost.pfx), takes any AUTH
// LOGIN or PLAIN sign-in, and writes each message with its sender and recipients as one .eml file
// into the folder it is given. It relays nothing.
// Usage: mono FenroVik.SmtpStandIn.exe MAIL_FOLDER CERTIFICATE.pfx
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace FenroVik.StandIns
{
    public static class SmtpStandIn
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !File.Exists(args[1])) { Console.Error.WriteLine("Usage: FenroVik.SmtpStandIn.exe MAIL_FOLDER CERTIFICATE.pfx"); return 2; }
            string folder = Path.GetFullPath(args[0]); Directory.CreateDirectory(folder);
            X509Certificate2 certificate = new X509Certificate2(args[1], "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 587); listener.Start();
            Console.WriteLine("SMTP stand-in on 127.0.0.1:587, writing messages to " + folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => { try { using (client) Session(client.GetStream(), folder, certificate); } catch (Exception ex) { Console.Error.WriteLine("Session ended: " + ex.Message); } });
            }
        }

        static void Session(Stream stream, string folder, X509Certificate2 certificate)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII); StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost ESMTP stand-in");
            bool secure = false; string user = null, from = null; List<string> recipients = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant(), argument = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                // Capabilities are advertised in two stages, STARTTLS before TLS and AUTH after
                // it. Extensions a real server also lists, such as SIZE and PIPELINING, are never
                // offered, so a client that relies on them behaves differently here.
                if (verb == "EHLO" || verb == "HELO") writer.WriteLine(secure ? "250-localhost\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME" : "250-localhost\r\n250 STARTTLS");
                else if (verb == "STARTTLS" && !secure)
                {
                    writer.WriteLine("220 Ready to start TLS");
                    SslStream tls = new SslStream(stream, false);
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    stream = tls; secure = true;
                    reader = new StreamReader(stream, Encoding.ASCII); writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                }
                else if (!secure && verb != "QUIT" && verb != "NOOP") writer.WriteLine("530 Must issue a STARTTLS command first");
                else if (verb == "AUTH")
                {
                    string[] parts = argument.Split(' ');
                    if (parts[0].ToUpperInvariant() == "LOGIN")
                    {
                        writer.WriteLine("334 VXNlcm5hbWU6"); user = Decode(reader.ReadLine());
                        // The password line is read and discarded, so any password is accepted.
                        writer.WriteLine("334 UGFzc3dvcmQ6"); reader.ReadLine();
                    }
                    else
                    {
                        string response = parts.Length > 1 ? parts[1] : null;
                        if (response == null) { writer.WriteLine("334 "); response = reader.ReadLine(); }
                        user = Decode(response).Split('\0')[1];
                    }
                    writer.WriteLine("235 2.7.0 Accepted");
                }
                else if (verb == "MAIL") { if (user == null) { writer.WriteLine("530 Authentication required"); continue; } from = Address(argument); recipients.Clear(); writer.WriteLine("250 OK"); }
                else if (verb == "RCPT") { recipients.Add(Address(argument)); writer.WriteLine("250 OK"); }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    StringBuilder message = new StringBuilder("X-Stand-In-User: " + user + "\r\nX-Stand-In-From: " + from + "\r\nX-Stand-In-To: " + string.Join(", ", recipients) + "\r\n");
                    while ((line = reader.ReadLine()) != null && line != ".") message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    string file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml");
                    File.WriteAllText(file, message.ToString());
                    Console.WriteLine("Message for " + string.Join(", ", recipients) + ": " + file);
                    writer.WriteLine("250 OK queued");
                }
                else if (verb == "RSET") { from = null; recipients.Clear(); writer.WriteLine("250 OK"); }
                else if (verb == "NOOP") writer.WriteLine("250 OK");
                else if (verb == "QUIT") { writer.WriteLine("221 Bye"); return; }
                else writer.WriteLine("502 Command not implemented");
            }
        }

        static string Decode(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? "")); }

        static string Address(string argument) { int start = argument.IndexOf('<'), end = argument.IndexOf('>'); return start >= 0 && end > start ? argument.Substring(start + 1, end - start - 1) : argument; }
    }
}
