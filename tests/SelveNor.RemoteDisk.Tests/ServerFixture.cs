/*
 * Runs the test server as a child dotnet process for one collection of tests. The constructor lays
 * out share folders under a fresh temporary data folder, starts the server on port 0, waits for
 * its "Listening on" line to learn the address, then logs in over HTTP to get an API key. Output
 * lines are collected under a lock as the process writes them, so tests can read the growing log
 * by index. CreateParser, ShareIdAsync and ParserForAsync build RemoteDiskParser instances from
 * that address and key. Dispose kills the process if it is still running and deletes the temporary
 * folder.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using SelveNor.FileSystem;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.RemoteDisk.Tests
{
    /// <summary>
    /// Starts the server stand-in on a free loopback port with its own data folder, whose shares are made on disk
    /// before it starts, signs in, and stops the process by its id at the end.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process server;
        private readonly List<string> output = new List<string>();
        private readonly string tempRoot;

        public ServerFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder to the one holding SelveNor.sln; the
            // server's dll path below is built from it.
            while (!File.Exists(Path.Combine(root, "SelveNor.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // A new GUID-named folder per fixture keeps runs apart. DataDir must be set here,
            // before SharePath is used below.
            tempRoot = Path.Combine(Path.GetTempPath(), "selvenor-rd-" + Guid.NewGuid().ToString("N"));
            DataDir = Path.Combine(tempRoot, "server");
            // Everything written here exists before the server starts, so it is there as the
            // shares folders, transfer, mirror and sync.
            WriteShareFile("folders", "note.txt", "a note");
            Directory.CreateDirectory(SharePath("folders", "archive"));
            Directory.CreateDirectory(SharePath("folders", "inbox"));
            Directory.CreateDirectory(SharePath("transfer"));
            WriteShareFile("mirror", "top.txt", "top level");
            WriteShareFile("mirror", "docs/a.txt", "in docs");
            WriteShareFile("mirror", "docs/deep/b.bin", "deeper down");
            foreach (string name in new[] { "local.txt", "remote.txt", "both.txt" })
            {
                WriteShareFile("sync", name, "synced " + name);
            }

            // DOTNET_HOST_PATH, when set, names the dotnet host; otherwise "dotnet" is resolved
            // from the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Port 0 lets the server take any free port, which it then reports on standard output.
            foreach (string arg in new[] { Path.Combine(root, "stubs", "server", "bin", "SelveNor.ServerStandIn.dll"), "--port", "0", "--data", DataDir, "--user", "tester@example.com:secret:admin" })
            {
                start.ArgumentList.Add(arg);
            }
            // RunContinuationsAsynchronously keeps code that continues from this task off the
            // output-reading thread.
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            server = new Process { StartInfo = start };
            server.OutputDataReceived += (s, e) =>
            {
                // A null line means standard output closed, so the process ended. If that happens
                // before the listening line, the wait below fails with the log so far instead of
                // timing out; after a result has been set it has no effect.
                if (e.Data == null)
                {
                    listening.TrySetException(new InvalidOperationException("The server stand-in ended: " + string.Join("\n", output)));
                    return;
                }
                lock (output)
                {
                    output.Add(e.Data);
                }
                if (e.Data.StartsWith("Listening on ", StringComparison.Ordinal))
                {
                    listening.TrySetResult(e.Data.Split(' ')[2]);
                }
            };
            // Standard error is read and dropped so that its pipe cannot fill up and stall the
            // process.
            server.ErrorDataReceived += (s, e) => { };
            server.Start();
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // A constructor cannot await, so it blocks. A faulted task makes Wait throw with the
            // collected log, and 30 s without the line throws TimeoutException.
            if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("The server stand-in did not start");
            }
            BaseUri = new Uri(listening.Task.Result);

            using (var http = new HttpClient())
            {
                // The login reply's user.api_key becomes the default key of every parser made
                // here.
                var reply = http.PostAsJsonAsync(new Uri(BaseUri, "login"), new { user = new { email = "tester@example.com", password = "secret" } }).Result;
                ApiKey = JsonDocument.Parse(reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement.GetProperty("user").GetProperty("api_key").GetString();
            }
            // The sync process reads its key from the environment.
            Environment.SetEnvironmentVariable("SELVENOR_API_KEY", ApiKey);
        }

        public Uri BaseUri { get; }

        public string ApiKey { get; }

        public string DataDir { get; }

        /// <summary>The server's log lines ("GET /path -> status") so far.</summary>
        public string[] Output
        {
            get
            {
                lock (output)
                {
                    return output.ToArray();
                }
            }
        }

        /// <summary>The log lines after the first <paramref name="start"/>, once one of them ends with <paramref name="last"/>.</summary>
        public async Task<string[]> OutputUntilAsync(int start, string last)
        {
            // Checks every 50 ms, at most 100 times (about 5 s). After that it returns whatever
            // lines there are, even if none ends with last.
            for (int i = 0; i < 100 && !Output.Skip(start).Any(l => l.EndsWith(last, StringComparison.Ordinal)); i++)
            {
                await Task.Delay(50);
            }
            return Output.Skip(start).ToArray();
        }

        /// <summary>
        /// With the default empty relative path the result is the share's own folder.
        /// </summary>
        public string SharePath(string share, string relativePath = "") => Path.Combine(DataDir, "shares", share, relativePath);

        public void WriteShareFile(string share, string relativePath, string text)
        {
            string path = SharePath(share, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// A null shareId gives a parser for share-level calls; a null apiKey falls back to the
        /// logged-in key.
        /// </summary>
        public RemoteDiskParser CreateParser(string shareId, string apiKey = null)
        {
            var parser = new RemoteDiskParser();
            parser.SetConnectionConfig(new RemoteDiskConnectionInfo { RemoteDiskInfo = new RemoteDiskInfo { BaseUri = BaseUri, ApiKey = apiKey ?? ApiKey, ShareId = shareId } });
            return parser;
        }

        /// <summary>
        /// Single throws when no share, or more than one, has that name.
        /// </summary>
        public async Task<string> ShareIdAsync(string name) => (await CreateParser(null).GetShareInfoAsync()).Single(s => s.Name == name).Id;

        public async Task<RemoteDiskParser> ParserForAsync(string shareName) => CreateParser(await ShareIdAsync(shareName));

        public string NewLocalFolder() => Path.Combine(tempRoot, "local", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Kill is called only while the process runs, then WaitForExit ensures the process is
            // gone before its data folder is deleted.
            if (!server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
            server.Dispose();
            Directory.Delete(tempRoot, true);
        }
    }

    /// <summary>Every test class shares one server and runs in turn: the API key lives in one HttpClientCache.</summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
