using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SelveNor.Fta;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    /// <summary>The jobs that end in a send: Secure Send, Secure Resend, the item's options, the send itself.</summary>
    [Collection("Plugin")]
    public class SendTests
    {
        private readonly PluginFixture fixture;

        public SendTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>The bytes behind the first link to the file in the sent mail, downloaded as the test user.</summary>
        private static byte[] DownloadLink(string answer, string fileName)
        {
            string url = Regex.Match(answer, "href=\"([^\"]+/" + Regex.Escape(fileName) + ")\"").Groups[1].Value;
            using (var client = new WebClient { Credentials = new NetworkCredential(ServerStandIn.User, ServerStandIn.Password) })
                return client.DownloadData(url);
        }

        /// <summary>Secure Send (confirmed) makes the mail a private message; the body goes to the server, the mail keeps its note.</summary>
        [Fact]
        public void SecureSendSendsTheMailAsAPrivateMessage()
        {
            using (var host = fixture.StartHost())
            {
                string answer = host.Run("new", "to bob@example.com", "subject Private note", "body The secret text", "answer Yes",
                    "click SelveNor_button_OptionPrivateMessage", "print");

                string sent = answer.Substring(answer.IndexOf("ok click", StringComparison.Ordinal));
                Assert.Contains("mail: subject=Private note sent=True", sent);
                Assert.DoesNotContain("The secret text", sent);
                Assert.Contains("The secret text", System.Text.Encoding.UTF8.GetString(DownloadLink(sent, "email.html")));
            }
        }

        /// <summary>Secure Resend lists the earlier uploads in the agent; the one picked is sent again, not uploaded again.</summary>
        [Fact]
        public void SecureResendSendsAnEarlierUploadAgain()
        {
            string path = fixture.NewFile("earlier.pdf", 3000);
            using (var uploader = new Uploader(ClassFactory.Instance))
                Utils.TaskResult(new UploaderWorker(uploader).UploadAttachmentAsync(uploader.UploadStateFactory.CreateNewSession(path), (p, s) => { }, null));
            using (var host = fixture.StartHost())
            {
                host.Run("new", "to carol@example.com", "subject Resent", "body See the file");
                var click = host.Send("click SelveNor_button_OptionResend", "print");
                var dialog = fixture.WaitForForm<ShowExistingFilesForm>();
                var files = PluginFixture.Find<ListView>(dialog, "lvFiles");
                ListViewItem item = null;
                for (int i = 0; i < 300 && item == null; i++, System.Threading.Thread.Sleep(100))
                    item = fixture.Invoke(() => files.Items.Cast<ListViewItem>().FirstOrDefault(x => x.Text == "earlier.pdf"));
                fixture.Invoke(() => { item.Checked = true; PluginFixture.Find<Button>(dialog, "btnOk").PerformClick(); return true; });

                Assert.Contains("attachment: earlier.pdf.selvenor", click.Result);
                string sent = host.Run("send", "print");
                Assert.Contains("See the file", sent);
                Assert.DoesNotContain("attachment:", sent);
                Assert.Equal(File.ReadAllBytes(path), DownloadLink(sent, "earlier.pdf"));
            }
        }

        /// <summary>
        /// The options picked on the ribbon are kept on the item and used at send: every attachment secured, expiry
        /// in 7 days, 4 downloads (custom, asked by the agent), no sign-in (require authentication unticked).
        /// </summary>
        [Fact]
        public void ItemOptionsAreUsedAtSend()
        {
            string path = fixture.NewFile("plan.txt", 200);
            using (var host = fixture.StartHost())
            {
                host.Run("new", "to erin@example.com", "subject Options", "attach " + path, "select SelveNor_gallery_AutoUploadSelector 1",
                    "select SelveNor_dropdown_ExpiresIn 1", "check SelveNor_checkbox_RequireAuthenticationSelector off");
                var click = host.Send("click SelveNor_button_DownloadsAvailableCustom");
                var dialog = fixture.WaitForForm<frmCustomPreferences>();
                fixture.Invoke(() => { dialog.NumberOfDownloads.Value = 4; PluginFixture.Find<Button>(dialog, "btnOk").PerformClick(); return true; });
                Assert.Contains("ok click", click.Result);

                string sent = host.Run("send", "print");

                Assert.DoesNotContain("attachment:", sent);
                Assert.Contains($"Links expire on {DateTime.Today.AddDays(7):yyyy-MM-dd}. Each link expires after 4 download(s).", sent);
                Assert.DoesNotContain("sign in", sent);
                using (var client = new WebClient())
                    Assert.Equal(File.ReadAllBytes(path), client.DownloadData(Regex.Match(sent, "href=\"([^\"]+/plan.txt)\"").Groups[1].Value));
            }
        }

        /// <summary>
        /// A large attachment is secured by the rules when added; at send the files are uploaded, the server sends the
        /// message, its links are put in the body and the placeholders are removed.
        /// </summary>
        [Fact]
        public void SendUploadsTheFilesAndPutsTheLinksInTheBody()
        {
            string large = fixture.NewFile("large.bin", 700 * 1024);
            // files from 600 KB up are large (by default from 10 MB)
            fixture.SetPolicy("AutoUploadInKb", 600);
            try
            {
                using (var host = fixture.StartHost())
                {
                    string attached = host.Run("new", "to dave@example.com", "subject Big file", "body Here it is", "attach " + large, "print");
                    Assert.Contains("attachment: large.bin.selvenor", attached);

                    string sent = host.Run("send", "print");

                    Assert.Contains("mail: subject=Big file sent=True", sent);
                    Assert.DoesNotContain("attachment:", sent);
                    Assert.Matches("Here it is.*sent 1 file", sent.Replace("\n", " "));
                    Assert.Equal(File.ReadAllBytes(large), DownloadLink(sent, "large.bin"));
                    // no error box is left open after the send
                    Assert.True(host.Quit(), "Outlook did not quit");
                }
            }
            finally
            {
                fixture.SetPolicy("AutoUploadInKb", null);
            }
        }
    }
}
