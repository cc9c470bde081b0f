/*
 * Supplies a server for tests: either the address in SELVENOR_TEST_SERVER, or a dotnet process
 * started here on a free loopback port with a data folder and the fixed test user. Starting blocks
 * until the server answers HTTP. SignInAsync then points shared settings at the server and logs on
 * through an Uploader. Dispose kills the process and deletes its folder only when this instance
 * started one. ForgetCredentials removes stored credential files that match the server's host and
 * port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.Settings;

namespace SelveNor.Windows.Tests
{
    /// <summary>
    /// The server stand-in that build.sh started (SELVENOR_TEST_SERVER), or one started here on a free loopback port.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        public const string User = "tester@example.com";
        public const string Password = "secret";

        /// <summary>
        /// Stays null when an external server is used, and then Dispose does nothing.
        /// </summary>
        private Process process;
        private string dataFolder;

        public ServerStandIn()
        {
            string url = Environment.GetEnvironmentVariable("SELVENOR_TEST_SERVER");
            BaseUrl = string.IsNullOrEmpty(url)
                ? Start(Path.Combine(Path.GetTempPath(), "selvenor-server-" + Guid.NewGuid().ToString("N")), null)
                : url;
        }

        /// <summary>One of the test's own, on the data folder given (which the test may fill first); each line it prints goes to output.</summary>
        public ServerStandIn(string dataFolder, Action<string> output)
        {
            BaseUrl = Start(dataFolder, output);
        }

        private string Start(string folder, Action<string> output)
        {
            // The path climbs four levels from the test output folder to the stub server's build
            // output.
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../stubs/server/bin/SelveNor.ServerStandIn.dll"));
            // The port is chosen here and passed on the command line, so the URL built below
            // matches the one the process listens on.
            int port = FreePort();
            dataFolder = folder;
            process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{dll}\" --port {port} --data \"{dataFolder}\" --user {User}:{Password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Both streams are read asynchronously so the child process does not stall on a full
            // pipe. Stderr is drained and discarded. Stdout lines go to output when one is given,
            // with a null line at end of stream passed as an empty string.
            process.OutputDataReceived += (s, e) => output?.Invoke(e.Data ?? "");
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            string url = $"http://127.0.0.1:{port}/";
            WaitUntilListening(url);
            return url;
        }

        /// <summary>A loopback port that nothing listens on now.</summary>
        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, and stopping the listener
            // releases it for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string BaseUrl { get; }

        /// <summary>Signs the settings in to this server as the test user, as the sign-in dialog does (the key is kept in them).</summary>
        public async Task SignInAsync(SharedSettings settings, IClassFactory factory)
        {
            settings.UserName = User;
            settings.DefaultBaseUrl = BaseUrl;
            using (var uploader = new Uploader(factory))
            {
                await uploader.CheckLogOnAsync(settings, Password);
            }
        }

        private static void WaitUntilListening(string url)
        {
            // Up to 100 tries 100 ms apart, about 10 seconds. Only a successful GET ends the wait,
            // because refused connections and error responses both raise WebException and lead to
            // a retry.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadString(url);
                        return;
                    }
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("The server stand-in did not start at " + url);
        }

        /// <summary>Deletes the credential file store's entries of this server's address (Services.CredentialStore.Credential off Windows).</summary>
        public void ForgetCredentials()
        {
            var credentials = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveNor", "Credentials");
            var server = new Uri(BaseUrl);
            if (Directory.Exists(credentials))
            {
                foreach (string file in Directory.GetFiles(credentials, "*_" + server.Host + "_" + server.Port + ".cred"))
                {
                    File.Delete(file);
                }
            }
        }

        public void Dispose()
        {
            if (process != null)
            {
                // Kill throws InvalidOperationException if the process has already exited; that is
                // ignored so the data folder is still removed.
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.Dispose();
                try { Directory.Delete(dataFolder, true); } catch (IOException) { }
            }
        }
    }
}
