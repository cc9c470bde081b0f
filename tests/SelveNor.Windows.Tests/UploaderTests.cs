using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.Settings;
using Xunit;

namespace SelveNor.Windows.Tests
{
    [Collection(BootstrappedCollection.Name)]
    public class UploaderTests
    {
        private readonly BootstrappedFactory fixture;

        public UploaderTests(BootstrappedFactory fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task LoginKeepsTheKeyAndAppliesTheAccountSettings()
        {
            await fixture.EnsureLoggedInAsync();

            var settings = CoreLogic.Instance.SettingsProviderFile.CurrentSettings;
            Assert.False(string.IsNullOrEmpty(settings.ResolvedApiKey));
            Assert.Equal(fixture.Server.BaseUrl, settings.DefaultBaseUrl);
            Assert.Equal(ServerStandIn.User, settings.Email);
            // File-request permission and blocked extensions come from the account settings the
            // server returns at sign-in.
            Assert.True(settings.CanUseFileRequests);
            Assert.Contains("exe", settings.BlockedExtensionsArray);

            // the settings file keeps only the credential store's marker; a fresh provider gets the key back from the store
            string key = settings.ResolvedApiKey;
            Assert.DoesNotContain(key, File.ReadAllText(Path.Combine(fixture.DataFolder, SettingsProviderFile.FileSettingsName)));
            var fresh = new SettingsProviderFile(CoreLogic.Instance.SettingsProviderWorker, fixture.Factory);
            Assert.Equal(key, fresh.CurrentSettings.ResolvedApiKey);
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAsUnauthorizedAndNoKeyIsKept()
        {
            // A separate SharedSettings rather than the program's, so the failed sign-in cannot
            // touch the fixture's stored key.
            var settings = new SharedSettings { UserName = ServerStandIn.User };
            settings.DefaultBaseUrl = fixture.Server.BaseUrl;
            using (var uploader = new Uploader(fixture.Factory))
            {
                Exception ex = await Record.ExceptionAsync(() => uploader.CheckLogOnAsync(settings, "wrong password"));
                Assert.NotNull(ex);
                // a 401 maps to the code that makes the program show its sign-in again
                Assert.Equal(HttpErrorCode.Http_Unauthorized, uploader.Services.GetUploadErrorCode(ex));
                Assert.Contains("Incorrect email or password", ex.Message);
                // A null XmlPersistedApiKey shows that nothing was kept for saving after the
                // refusal.
                Assert.Null(settings.XmlPersistedApiKey);
            }
        }

        [Fact]
        public async Task FileIsUploadedInChunksAndAgainFoundByItsChecksum()
        {
            await fixture.EnsureLoggedInAsync();
            string path = Path.Combine(fixture.DataFolder, "chunked-" + Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[2500];
            // Seed 7 gives fixed content, and 2500 bytes in 1024-byte chunks means three chunks:
            // 1024, 1024 and 452.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            string sha1;
            using (var algo = SHA1.Create())
            {
                // Lower-case hex digest; the comparison below ignores case either way.
                sha1 = string.Concat(algo.ComputeHash(bytes).Select(b => b.ToString("x2")));
            }

            using (var uploader = new Uploader(fixture.Factory))
            {
                var worker = new UploaderWorker(uploader);
                var session = uploader.UploadStateFactory.CreateNewSession(path);
                int progressCalls = 0;
                string id = await worker.UploadAttachmentAsync(session, (position, statistics) => progressCalls++, null);

                // 1024 bytes follows from the UploadChunksKB policy of 1 that the fixture writes.
                Assert.Equal(1024, session.ChunkLengthInBytes);
                UploadedAttachmentInfo info = await worker.GetAttachmentInfoAsync(id);
                Assert.Equal(bytes.Length, info.Size);
                Assert.Equal(sha1, info.Checksum, StringComparer.OrdinalIgnoreCase);
                Assert.Equal(Path.GetFileName(path), info.FileName);

                // a new session for the same file finds the uploaded attachment on the server instead of uploading again
                var again = uploader.UploadStateFactory.CreateNewSession(path);
                int progressAgain = 0;
                Assert.Equal(id, await worker.UploadAttachmentAsync(again, (position, statistics) => progressAgain++, null));
                // No progress callbacks means the second session sent no bytes.
                Assert.Equal(0, progressAgain);
            }
        }
    }
}
