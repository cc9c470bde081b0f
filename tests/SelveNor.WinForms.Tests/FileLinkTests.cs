using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using SelveNor.Wcf;
using Xunit;

namespace SelveNor.WinForms.Tests
{
    public class FileLinkTests : IClassFixture<QueueFixture>
    {
        private readonly QueueFixture fixture;

        public FileLinkTests(QueueFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void FileLinkDialogCreatesALinkThatDownloadsTheUploadedFile()
        {
            string path = fixture.CreateFile(".pdf", 3000);
            UiThread.Start();

            // as the agent's File link command: the file is queued and its link dialog opened on the UI thread
            fixture.Service.CreateFileLinkSession(new[] { new FileSourceInfo(path) }, null);
            string url = CreateLink();

            using (var client = new WebClient())
            {
                Assert.Equal(File.ReadAllBytes(path), client.DownloadData(url));
            }
        }

        /// <summary>In the file link dialog that opens: once the file is uploaded, a link for anyone; the dialog is closed.</summary>
        internal static string CreateLink()
        {
            var dialog = UiThread.OpenForm<frmFileLink>();
            var create = UiThread.Invoke(() => UiThread.Find<Button>(dialog, "createFileLink"));
            var link = UiThread.Invoke(() => UiThread.Find<TextBox>(dialog, "txtUrl"));
            UiThread.WaitFor(() => create.Enabled, "the upload");
            UiThread.Invoke(() =>
            {
                // a link for anyone who has it (the default asks the downloader to sign in)
                UiThread.Find<CheckBox>(dialog, "requireAuthentication").Checked = false;
                create.PerformClick();
                return true;
            });
            UiThread.WaitFor(() => link.Text.Length > 0, "the link");
            string url = UiThread.Invoke(() => link.Text);
            UiThread.Invoke(() => { dialog.Dispose(); return true; });
            return url;
        }
    }
}
