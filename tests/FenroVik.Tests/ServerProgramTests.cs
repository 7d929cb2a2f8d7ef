/*
 * Drives the server's command line through ServerProgram.Main with console output captured. It
 * covers --init, --add-store and --status against a temporary root folder. Run checks the exit
 * code and returns everything printed. Init prepares a root that the other tests build on.
 */
using System;
using System.IO;
using FenroVik;
using FenroVik.Server;
using Xunit;

namespace FenroVik.Tests
{
    public class ServerProgramTests
    {
        static string Run(int code, params string[] args)
        {
            // Both streams go to one writer, so text from either can be matched. The finally
            // restores the real console even when the exit-code assertion fails.
            TextWriter output = Console.Out, error = Console.Error; StringWriter captured = new StringWriter();
            Console.SetOut(captured); Console.SetError(captured);
            try { Assert.Equal(code, ServerProgram.Main(args)); }
            finally { Console.SetOut(output); Console.SetError(error); }
            return captured.ToString();
        }

        /// <summary>--init, with the data root moved into the test folder and the company recipient set, as --mail does.</summary>
        static string Init()
        {
            string root = Kit.Folder();
            Run(0, "--init", "--root", root, "--public-url", "https://127.0.0.1:9443/");
            string path = Path.Combine(root, "server.json");
            // Moving DataRoot under the test folder makes store folders appear there, as the check
            // for data/Corner Shop relies on.
            ServerConfig config = SafeIO.Read<ServerConfig>(path); config.DataRoot = Path.Combine(root, "data"); config.CompanyEmail = "alerts@vendor.example"; SafeIO.Write(path, config);
            return root;
        }

        [Fact]
        public void InitWritesSetupKeyAndKeepsExistingSettings()
        {
            string root = Kit.Folder(), path = Path.Combine(root, "server.json");
            Assert.Contains("created", Run(0, "--init", "--root", root, "--public-url", "https://127.0.0.1:9443/"));
            ServerConfig first = SafeIO.Read<ServerConfig>(path);
            Assert.Equal("https://127.0.0.1:9443/", first.PublicUrl);
            // The setup key is kept both protected and as a hash; unprotecting and hashing must
            // give the stored hash.
            Assert.Equal(SafeIO.HashText(SafeIO.Unprotect(first.ProtectedSetupKey)), first.SetupKeyHash);
            // A second --init keeps the existing file and ignores the new public URL.
            Assert.Contains("kept", Run(0, "--init", "--root", root, "--public-url", "https://other.example:1/"));
            ServerConfig second = SafeIO.Read<ServerConfig>(path);
            Assert.Equal(first.SetupKeyHash, second.SetupKeyHash);
            Assert.Equal(first.PublicUrl, second.PublicUrl);
        }

        [Fact]
        public void AddStoreCreatesStoreFolderAndConnectionFileOnce()
        {
            string root = Init();
            Assert.Contains("corner-shop.cpbackup", Run(0, "--add-store", "corner-shop", "--name", "Corner Shop", "--customer-email", "owner@corner.example", "--root", root));
            Enrolment connection = SafeIO.Read<Enrolment>(Path.Combine(root, "enrolments", "corner-shop.cpbackup"));
            // The endpoint in the connection file is the public URL without its trailing slash.
            Assert.Equal("https://127.0.0.1:9443", connection.Endpoint);
            Assert.Equal("owner@corner.example", connection.CustomerEmail);
            // The server stores a hash of the access key that the connection file carries in plain
            // form.
            Assert.Equal(SafeIO.Read<StoreState>(Path.Combine(root, "stores", "corner-shop.json")).TokenHash, SafeIO.HashText(connection.AccessKey));
            // The store's data folder is named after its display name and gets a
            // .fenrovik/owner.json file.
            Assert.True(File.Exists(Path.Combine(root, "data", "Corner Shop", ".fenrovik", "owner.json")));
            // An existing store keeps its key, and a bad email is refused.
            Assert.Contains("already exists", Run(1, "--add-store", "corner-shop", "--name", "Corner Shop", "--customer-email", "owner@corner.example", "--root", root));
            Assert.Contains("valid email", Run(1, "--add-store", "other", "--name", "Other", "--customer-email", "nobody", "--root", root));
            // A missing customer email is refused with the same message as a malformed one.
            Assert.Contains("valid email", Run(1, "--add-store", "other", "--name", "Other", "--root", root));
        }

        [Fact]
        public void StatusShowsEndpointMailAndPendingEmails()
        {
            string output = Run(0, "--status", "--root", Init());
            Assert.Contains("Endpoint: https://127.0.0.1:9443/", output);
            Assert.Contains("Gmail configured: False", output);
            Assert.Contains("Pending email deliveries: 0", output);
        }
    }
}
