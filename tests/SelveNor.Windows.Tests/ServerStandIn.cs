using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SelveNor.Windows.Tests
{
    /// <summary>
    /// The server stand-in that build.sh started (SELVENOR_TEST_SERVER), or one started here on a free loopback port.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        public const string User = "tester@example.com";
        public const string Password = "secret";

        private readonly Process process;
        private readonly string dataFolder;

        public ServerStandIn()
        {
            string url = Environment.GetEnvironmentVariable("SELVENOR_TEST_SERVER");
            if (string.IsNullOrEmpty(url))
            {
                string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "../../../../stubs/server/bin/SelveNor.ServerStandIn.dll"));
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                dataFolder = Path.Combine(Path.GetTempPath(), "selvenor-server-" + Guid.NewGuid().ToString("N"));
                process = Process.Start(new ProcessStartInfo("dotnet",
                    $"\"{dll}\" --port {port} --data \"{dataFolder}\" --user {User}:{Password}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                process.OutputDataReceived += (s, e) => { };
                process.ErrorDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                url = $"http://127.0.0.1:{port}/";
                WaitUntilListening(url);
            }
            BaseUrl = url;
        }

        public string BaseUrl { get; }

        private static void WaitUntilListening(string url)
        {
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

        public void Dispose()
        {
            if (process != null)
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.Dispose();
                try { Directory.Delete(dataFolder, true); } catch (IOException) { }
            }
        }
    }
}
