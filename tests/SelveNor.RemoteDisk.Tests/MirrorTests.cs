/*
 * Mirrors share "mirror" into a fresh empty folder. A parser is configured with the server's
 * address, key and share id and wrapped in a one-pass scanner. The local mirror is queried first,
 * and then each change the scanner reports is downloaded and saved. The test then compares
 * relative file lists and file bytes with the share's folder on the server.
 */
using SelveNor.FileSystem;
using SelveNor.FileSystem.FTAWrappers;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.RemoteDisk.Tests
{
    [Collection("server")]
    public class MirrorTests
    {
        private readonly ServerFixture server;

        public MirrorTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task ShareIsMirroredIntoAnEmptyFolder()
        {
            string folder = server.NewLocalFolder();
            string shareId = await server.ShareIdAsync("mirror");

            // The README example.
            var parser = new RemoteDiskParser();
            parser.SetConnectionConfig(new RemoteDiskConnectionInfo { RemoteDiskInfo = new RemoteDiskInfo { BaseUri = server.BaseUri, ApiKey = server.ApiKey, ShareId = shareId } });
            var scanner = new FTARemoteDiskTrackScannerOnePass(parser);
            var mirror = new FileSystemTrackRemoteDiskChanges(new RemoteStorageInfo { LocalRootPath = folder }, scanner);
            await mirror.QueryStorageAsync();
            // A null starting point asks for every change; into an empty folder, the test expects
            // these changes to cover every file in the share.
            foreach (var f in (await scanner.GetChangesSinceAsync(null)).BatchChanges)
                await mirror.SaveLocalFile(await scanner.StartDownloadAsync(f));

            // Relative paths are sorted so that the two trees compare element by element, whatever
            // order the file system lists them in.
            string[] Tree(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(dir, p)).Order().ToArray();
            string[] remote = Tree(server.SharePath("mirror"));
            // The expected paths are written with "/" and converted to the platform separator, as
            // GetRelativePath returns.
            Assert.Equal(new[] { "docs/a.txt", "docs/deep/b.bin", "top.txt" }.Select(p => p.Replace('/', Path.DirectorySeparatorChar)), remote);
            Assert.Equal(remote, Tree(folder));
            foreach (string file in remote)
            {
                // Matching lists alone would not show the downloads were complete, so each file's
                // bytes are compared too.
                Assert.Equal(File.ReadAllBytes(server.SharePath("mirror", file)), File.ReadAllBytes(Path.Combine(folder, file)));
            }
        }
    }
}
