/*
 * Each test first runs the sync program's Main to sync share "sync" into a new folder. It then
 * edits the local copy, the remote copy or both. Finally it builds a folder synchronizer over that
 * folder and the remote root and asks the update worker of the one file which bidirectional action
 * it would take.
 */
using SelveNor.FileSystem;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.RemoteDisk.Tests
{
    /// <summary>
    /// A first pass of the sync process syncs share "sync" into an empty folder; then one side or both change, and
    /// the decision is read from LocalFolderInfoProvider's update worker as the sync process reads it.
    /// </summary>
    [Collection("server")]
    public class SyncDecisionTests
    {
        private readonly ServerFixture server;

        public SyncDecisionTests(ServerFixture server)
        {
            this.server = server;
        }

        private async Task<string> SyncedFolderAsync()
        {
            string folder = server.NewLocalFolder();
            // Main must return 0; any other exit code fails the first pass before the decision is
            // checked.
            Assert.Equal(0, await Sync.Program.Main(new[] { server.BaseUri.ToString(), await server.ShareIdAsync("sync"), folder }));
            return folder;
        }

        /// <summary>The remote copy changes by hand on the server, a minute later than the synced one.</summary>
        private void ChangeRemote(string name, string text)
        {
            string path = server.SharePath("sync", name);
            // The synced write time is read before the edit so the new time can be set relative to
            // it.
            DateTime synced = File.GetLastWriteTimeUtc(path);
            File.WriteAllText(path, text);
            // The remote write time is set to exactly one minute after the synced one, whatever
            // time the write itself left.
            File.SetLastWriteTimeUtc(path, synced.AddMinutes(1));
        }

        private async Task<SyncAction> DetectAsync(string folder, string name)
        {
            RemoteDiskParser parser = server.CreateParser(await server.ShareIdAsync("sync"));
            var provider = LocalFolderInfoProvider.CreateForLocalFileSystem();
            IFolderSynchronizer synchronizer = provider.CreateFolderSynchronizer(provider.OpenFolder(folder), await parser.GetRootFolderInfoAsync());
            // Single throws unless exactly one mapped file has that name.
            ISyncLocalFileInfo file = synchronizer.GetMappedLocalFiles().Single(f => f.FileInfo.FileName == name);
            // The worker is disposed once the action has been read.
            using (IUpdateFileWorker worker = provider.CreateUpdateFileWorker(file))
            {
                return await worker.DetectSyncActionAsync(SyncMode.BiDirectional);
            }
        }

        [Fact]
        public async Task ChangedLocalFileIsUploaded()
        {
            string folder = await SyncedFolderAsync();
            // Only the local copy changes, so the expected action is an upload.
            File.WriteAllText(Path.Combine(folder, "local.txt"), "edited here");

            Assert.Equal(SyncAction.Upload, await DetectAsync(folder, "local.txt"));
        }

        [Fact]
        public async Task ChangedRemoteFileIsDownloaded()
        {
            string folder = await SyncedFolderAsync();
            ChangeRemote("remote.txt", "edited on the server");

            Assert.Equal(SyncAction.Download, await DetectAsync(folder, "remote.txt"));
        }

        [Fact]
        public async Task FileChangedOnBothSidesIsAConflict()
        {
            string folder = await SyncedFolderAsync();
            File.WriteAllText(Path.Combine(folder, "both.txt"), "edited here");
            // Changing both copies must give a conflict rather than a one-way transfer.
            ChangeRemote("both.txt", "edited on the server");

            Assert.Equal(SyncAction.ConflictedVersions, await DetectAsync(folder, "both.txt"));
        }
    }
}
