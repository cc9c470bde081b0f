/*
 * Uploads 300,000 random bytes to share "transfer" in three chunks through the handler
 * StartUploadAsync returns. It checks that only the last chunk answers with the assembled file,
 * whose size, CRC and server copy must match the data. Finally it downloads that file again and
 * compares the bytes.
 */
using System.Security.Cryptography;
using SelveNor.FileSystem;
using SelveNor.FileSystem.FTAWrappers;
using SelveNor.Fta;
using Xunit;

namespace SelveNor.RemoteDisk.Tests
{
    [Collection("server")]
    public class TransferTests
    {
        private readonly ServerFixture server;

        public TransferTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task ChunkedUploadIsAssembledAndDownloadsTheSameBytes()
        {
            RemoteDiskParser parser = await server.ParserForAsync("transfer");
            var scanner = new FTARemoteDiskTrackScannerOnePass(parser);
            var root = await parser.GetRootFolderInfoAsync();
            byte[] data = RandomNumberGenerator.GetBytes(300_000);
            // 128 × 1024 = 131,072 bytes, so the chunks hold 131,072, 131,072 and 37,856 bytes
            // (300,000 − 262,144).
            const int ChunkSize = 128 * 1024;

            IRemoteFileHandler upload = await scanner.StartUploadAsync(new RemoteFileInfo { Moniker = new RemoteMoniker(null, "blob.bin"), FolderId = root.Id });
            RemoteFileInfo uploaded = null;
            for (int chunk = 0; chunk < 3; chunk++)
            {
                // The stream covers only this chunk's slice; Math.Min shortens the last slice to
                // the bytes that are left.
                using (var stream = new MemoryStream(data, chunk * ChunkSize, Math.Min(ChunkSize, data.Length - chunk * ChunkSize)))
                {
                    // ChunkSize stays the full size on every chunk, including the short last one.
                    uploaded = await upload.WriteToRemoteAsync(new UploadChunkInfo { ChunkSize = ChunkSize, ChunkNumber = chunk, ChunksCount = 3 }, stream);
                }
                // Only the last chunk answers with the assembled file.
                Assert.Equal(chunk == 2, uploaded != null);
            }
            Assert.Equal(data.Length, uploaded.Size);
            // The expected checksum is computed with the same CRC helper over the original bytes.
            Assert.Equal(await FtaUtils.GetCRCAsync(new MemoryStream(data)), uploaded.Checksum);
            Assert.Equal(data, File.ReadAllBytes(server.SharePath("transfer", "blob.bin")));

            var downloaded = new MemoryStream();
            // The download reads from offset 0 and copies the remote stream into memory inside the
            // callback.
            await (await scanner.StartDownloadAsync(uploaded)).ReadFromRemoteAsync(0, s => s.CopyToAsync(downloaded));
            Assert.Equal(data, downloaded.ToArray());
        }
    }
}
