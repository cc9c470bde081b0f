using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using SelveNor.Uploads;
using SelveNor.Wcf;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.WinForms.Tests
{
    /// <summary>
    /// The class factory bootstrapped with the WinForms UI bootstrapper, signed in to the server stand-in, and the
    /// agent's uploader service (through its base class) started and registered as the agent registers it.
    /// </summary>
    public sealed class QueueFixture : IDisposable
    {
        /// <summary>
        /// Same key path that BootstrappedFactory uses; Dispose deletes only the two values written
        /// here and leaves the key itself.
        /// </summary>
        private const string PolicyKey = @"Software\SelveNor\SFT";

        public QueueFixture()
        {
            // The GUID in the name gives each fixture its own folder, so separate runs do not
            // share settings or uploaded files.
            DataFolder = Path.Combine(Path.GetTempPath(), "selvenor-winforms-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                key.SetValue("DataFolder", DataFolder);
                // A chunk size of 1 KB means the 2500-byte file in the first test needs three
                // chunks: 1024, 1024 and 452 bytes.
                key.SetValue("UploadChunksKB", 1);
            }
            // a localization factory of its own: the bootstrapper adds loaders bound to this class factory
            SelveNor.Localization.LocalizationFactory.Instance = null;
            // Runs after the registry writes and after the localization instance is cleared, so
            // the bootstrapped objects see the test values and a fresh localization factory.
            ClassFactory.Bootstrap(new WindowsUiBootstrapper());
            Server = new ServerStandIn();
            Utils.TaskWait(Server.SignInAsync(MigrationUtils.Instance.CurrentSettings, ClassFactory.Instance));
            Service = new UploaderServiceCommonWithUI();
            // Anything that asks the class factory for an uploader service gets this same
            // instance, the one the tests query for status.
            ClassFactory.Instance.Register<IUploaderServiceFactory>(f => new SingletonUploaderServiceFactory(Service));
            Service.Start();
        }

        public string DataFolder { get; }

        public ServerStandIn Server { get; }

        public UploaderServiceCommonWithUI Service { get; }

        /// <summary>
        /// Seeding Random with the length makes the content depend only on the size: two files of
        /// equal length get identical bytes under different random names.
        /// </summary>
        public string CreateFile(string extension, int length)
        {
            string path = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + extension);
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>Polls the service's session status until the condition holds (30 s at most).</summary>
        public UploadStatusSession WaitForSession(Guid sessionId, Func<UploadStatusSession, bool> condition)
        {
            // 300 polls 100 ms apart give the 30-second limit. FirstOrDefault yields null while
            // the service has no entry for the session, and that null is passed to the condition
            // as it is.
            for (int i = 0; i < 300; i++)
            {
                var status = Service.QuerySessionStatus(new[] { sessionId }).FirstOrDefault();
                if (condition(status))
                {
                    return status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("session " + sessionId);
        }

        public void Dispose()
        {
            // Teardown runs in the reverse order of construction: the service stops before the
            // server and the factory it was built on go away.
            Service.Dispose();
            Server.Dispose();
            ClassFactory.Shutdown();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PolicyKey, true))
            {
                key?.DeleteValue("DataFolder", false);
                key?.DeleteValue("UploadChunksKB", false);
            }
            // An IOException while deleting, such as one caused by a file still held open, is
            // ignored so that disposal completes.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit makes one QueueFixture for all tests in this class, so the signed-in service persists
    /// across them and each test isolates itself with a new session id.
    /// </summary>
    public class UploadQueueTests : IClassFixture<QueueFixture>
    {
        private readonly QueueFixture fixture;

        public UploadQueueTests(QueueFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void QueuedFileIsUploadedAndItsFileLinkDownloadsIt()
        {
            string path = fixture.CreateFile(".bin", 2500);
            var sessionId = Guid.NewGuid();
            // NeverShow keeps the service from opening a dialog after upload. The single returned
            // id is later matched against the status entry's ElementId.
            Guid[] ids = fixture.Service.UploadAttachments(new SessionInfo { SessionId = sessionId, ShowDialog = DialogAfterUpload.NeverShow },
                new[] { new FileSourceInfo(path) }, null);

            // Waits until no file is ReadyToStart or Busy. The == true turns a null Files list
            // into false, so polling goes on until files appear.
            var status = fixture.WaitForSession(sessionId, s => s.Files?.All(f => f.State != UploadingState.ReadyToStart && f.State != UploadingState.Busy) == true);
            UploadStatusFile file = Assert.Single(status.Files);
            Assert.Equal(ids[0], file.ElementId);
            Assert.Equal(UploadingState.FinishedSuccessfully, file.State);
            // All 2500 bytes must be counted across the three 1 KB chunks.
            Assert.Equal(2500, file.BytesUploaded);

            // The link URL is fetched with a plain WebClient and must return exactly the bytes
            // that were written to disk.
            string url = fixture.Service.CreateFileLinkUrl(new CreateFileLinkParameters
            {
                AttachmentId = file.AttachmentId,
                Expiration = DateTime.Today.AddDays(3),
                FileLinkParameters = new FileLinkParameters()
            });
            using (var client = new WebClient())
            {
                Assert.Equal(File.ReadAllBytes(path), client.DownloadData(url));
            }
        }

        [Fact]
        public void StoredKeyPassesTheSignInCheckThroughTheService()
        {
            // the check the agent's dialogs run first (UiHelperWinFormBase.CheckValidApiKey)
            var result = MigrationUtils.Instance.ExecuteActionWithLogin(
                () => MigrationUtils.Instance.ExecuteActionOnUploaderService(s => s.RefreshInfo()), null, true);

            // OK means the service call ran with the key stored by the fixture's sign-in, without
            // needing new credentials.
            Assert.Equal(ActionWithLoginResult.OK, result);
        }

        [Fact]
        public void SentMessageCarriesTheServerFootnoteWithTheUploadedFile()
        {
            string path = fixture.CreateFile(".txt", 1500);
            var sessionId = Guid.NewGuid();
            var message = new SendMessageInfo { RecipientsTo = new[] { "someone@example.com" }, Subject = "files", HtmlBody = "<p>x</p>" };

            // The boolean says only that the send call returned true; the batch outcome is read
            // afterwards from the session status.
            Assert.True(fixture.Service.SendMessageAndWait(sessionId, new[] { new FileSourceInfo(path) }, null, message, new UploadOptions(), true));

            var status = fixture.WaitForSession(sessionId, s => s.Status == UploadStatusSessionStatus.BatchSent);
            Assert.False(string.IsNullOrEmpty(Assert.Single(status.Files).AttachmentId));
            // The footnote's plaintext must name the uploaded file, which ties the server's
            // footnote to this upload.
            Assert.Contains(Path.GetFileName(path), status.Footnote.Value.Plaintext);
        }

        [Fact]
        public void SendingASessionWithABlockedFileFailsWithTheFileError()
        {
            // The sign-in test in UploaderTests shows exe among the account's blocked extensions,
            // so this file must be refused.
            string path = fixture.CreateFile(".exe", 100);
            var sessionId = Guid.NewGuid();
            var message = new SendMessageInfo { RecipientsTo = new[] { "someone@example.com" }, Subject = "blocked", HtmlBody = "<p>x</p>" };

            bool sent = fixture.Service.SendMessageAndWait(sessionId, new[] { new FileSourceInfo(path) }, null, message, new UploadOptions(), true);

            // True even though the batch fails later: the error shows up only in the session
            // status.
            Assert.True(sent);
            var status = fixture.WaitForSession(sessionId, s => s.Status == UploadStatusSessionStatus.BatchError);
            // the blocked file is never uploaded, and its error is the batch's error
            UploadStatusFile file = Assert.Single(status.Files);
            Assert.True(string.IsNullOrEmpty(file.AttachmentId));
            Assert.False(string.IsNullOrEmpty(file.Error));
            Assert.Equal(file.Error, status.BatchError);
        }
    }
}
