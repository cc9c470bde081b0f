/*
 * Tests RemoteDiskParser against the shared server's prepared shares. Each test gets a parser
 * bound to a share by name through the fixture, calls the parser's folder, file or share
 * operations, and checks the results in two ways: through the parser's own reads and in the
 * server's data folder on disk. All tests share one server process, so they look up ids from the
 * server instead of assuming them. The last test counts the server's log lines to see how often a
 * refused request went out.
 */
using System.Net;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.RemoteDisk.Tests
{
    /// <summary>
    /// Joins the collection that shares one ServerFixture, so these tests run one after another
    /// against the same server and data folder.
    /// </summary>
    [Collection("server")]
    public class RemoteDiskParserTests
    {
        private readonly ServerFixture server;

        public RemoteDiskParserTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task FolderIsCreatedRenamedAndDeleted()
        {
            RemoteDiskParser parser = await server.ParserForAsync("folders");
            var root = await parser.GetRootFolderInfoAsync();

            // Creating under the root's id places the folder at the top of the share's folder on
            // disk, which the Directory.Exists check then confirms.
            var created = await parser.CreateFolderAsync(root.Id, "drafts");
            Assert.Equal(root.Id, created.ParentFolderId);
            Assert.True(Directory.Exists(server.SharePath("folders", "drafts")));

            // A rename keeps the id, so both the folder's own info and its parent's listing are
            // looked up by created.Id.
            await parser.RenameFolderAsync(created.Id, "final");
            Assert.Equal("final", (await parser.GetFolderInfoAsync(created.Id)).Name);
            Assert.Contains((await parser.GetFolderInfoAsync(root.Id)).Folders, f => f.Id == created.Id && f.Name == "final");

            // After the delete the folder must be gone from the parent's listing and from disk
            // under its new name.
            await parser.DeleteFolderAsync(created.Id, true);
            Assert.DoesNotContain((await parser.GetFolderInfoAsync(root.Id)).Folders, f => f.Id == created.Id);
            Assert.False(Directory.Exists(server.SharePath("folders", "final")));
        }

        [Fact]
        public async Task FileIsReadRenamedMovedAndDeleted()
        {
            RemoteDiskParser parser = await server.ParserForAsync("folders");
            var root = await parser.GetRootFolderInfoAsync();
            var note = root.Files.Single(f => f.Name == "note.txt");
            var archive = root.Folders.Single(f => f.Name == "archive");

            // The expected size of 6 is the byte length of "a note", the content the fixture
            // wrote. The checksum is compared with FtaUtils.GetCRCAsync run over the same bytes in
            // memory.
            var info = await parser.GetFileInfoAsync(root.Id, note.Id);
            Assert.Equal(6, info.Size);
            using (var local = new MemoryStream("a note"u8.ToArray()))
            {
                Assert.Equal(await FtaUtils.GetCRCAsync(local), info.Checksum);
            }

            // The rename happens in the root before the move, so afterwards the file is found in
            // archive by the same id and the new name.
            await parser.RenameFileAsync(root.Id, note.Id, "memo.txt");
            await parser.MoveFileAsync(root.Id, note.Id, archive.Id);
            Assert.Equal("memo.txt", (await parser.GetFileInfoAsync(archive.Id, note.Id)).Name);
            Assert.Equal("a note", File.ReadAllText(server.SharePath("folders", "archive/memo.txt")));

            await parser.DeleteFileAsync(archive.Id, note.Id, false);
            Assert.Empty((await parser.GetFolderInfoAsync(archive.Id)).Files);
            // The server no longer knows the file: a second delete answers 404, which counts as done.
            await parser.DeleteFileAsync(archive.Id, note.Id, false);
        }

        [Fact]
        public async Task RenameOntoATakenNameCarriesTheServerError()
        {
            RemoteDiskParser parser = await server.ParserForAsync("folders");
            var root = await parser.GetRootFolderInfoAsync();
            var inbox = root.Folders.Single(f => f.Name == "inbox");

            // Renaming inbox to archive collides with the sibling folder the fixture made. The
            // parser surfaces the server's 422 reply as an InvalidOperationException whose message
            // starts with the status and carries the server's text.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => parser.RenameFolderAsync(inbox.Id, "archive"));
            Assert.StartsWith("HTTP 422: ", error.Message);
            Assert.Contains("already exists", error.Message);
        }

        [Fact]
        public async Task PurgeDeletesTheDisposableSharesWhoseNameHasThePrefix()
        {
            // A parser with a null share id is used for the share-level calls: create, purge and
            // list.
            RemoteDiskParser admin = server.CreateParser(null);
            string id = await admin.CreateShareAsync("disposable-purged");

            // Purge returns the ids it removed; with the one new share carrying the prefix, the
            // expected array is just its id.
            Assert.Equal(new[] { id }, await admin.PurgeSharesAsync("disposable-purged"));
            Assert.DoesNotContain(await admin.GetShareInfoAsync(), s => s.Id == id);
        }

        [Fact]
        public async Task WrongApiKeyFailsAtOnceWithoutRetries()
        {
            string shareId = await server.ShareIdAsync("folders");
            // A wrong key with three retries allowed, to show that a 401 is not retried.
            RemoteDiskParser parser = server.CreateParser(shareId, "not-a-key");
            parser.AutoRetryOnRemoteExceptions = 3;
            // The log length before the call marks where this test's lines begin.
            int before = server.Output.Length;

            var error = await Assert.ThrowsAsync<HttpRequestException>(() => parser.GetRootFolderInfoAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
            // The server logs requests in order: once the next request shows, every try of the refused one has shown.
            await server.ShareIdAsync("folders");
            // The second ShareIdAsync uses the valid key and logs a 200. OutputUntilAsync waits
            // for that line, and among the lines since before exactly one may end with 401.
            Assert.Single(await server.OutputUntilAsync(before, "-> 200"), line => line.EndsWith("-> 401", StringComparison.Ordinal));
        }
    }
}
