using System.IO;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    [Collection("Plugin")]
    public class AttachTests
    {
        private readonly PluginFixture fixture;

        public AttachTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Secure Attach asks the agent for files; each becomes a .selvenor placeholder holding its upload state.</summary>
        [Fact]
        public void SecureAttachAddsPlaceholdersForTheFilesChosenInTheAgent()
        {
            string report = fixture.NewFile("report.pdf", 5000);
            string folder = Path.GetDirectoryName(report);
            File.WriteAllText(Path.Combine(folder, "note.txt"), "hello");
            fixture.BrowseFrom(folder);
            // links go to the bottom: the place is marked in the body when the files are attached
            fixture.SetPolicy("InjectPosition", "Bottom");
            using (var host = fixture.StartHost())
            {
                host.Run("new", "to bob@example.org", "signature Bob's signature");
                var click = host.Send("click SelveNor_button_OptionAttach", "print");

                fixture.AnswerFileDialog("Open", "\"report.pdf\" \"note.txt\"");
                string answer = click.Result;

                Assert.Contains("ok click", answer);
                Assert.Contains("attachment: report.pdf.selvenor", answer);
                Assert.Contains("attachment: note.txt.selvenor", answer);
                Assert.Contains("<div name='selvenor_id_", answer);
            }
        }

        /// <summary>Attach Folder asks the agent for a folder; each file in it becomes a placeholder.</summary>
        [Fact]
        public void AttachFolderAddsAPlaceholderForEachFileOfTheFolder()
        {
            string first = fixture.NewFile("a.bin", 300);
            string folder = Path.GetDirectoryName(first);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "in a subfolder");
            fixture.BrowseFrom(folder);
            using (var host = fixture.StartHost())
            {
                host.Run("new", "to bob@example.org");
                var click = host.Send("click SelveNor_button_OptionAttachFolder", "print");

                fixture.AnswerFileDialog("OK");
                string answer = click.Result;

                Assert.True(answer.Contains("attachment: a.bin.selvenor"), answer);
                Assert.Contains("attachment: b.txt.selvenor", answer);
            }
        }
    
        /// <summary>Attach All lists the mail's attachments in the agent; the ones ticked there are replaced by placeholders.</summary>
        [Fact]
        public void AttachAllReplacesTheAttachmentsTickedInTheAgent()
        {
            string report = fixture.NewFile("report.pdf", 4000);
            string photo = fixture.NewFile("photo.jpg", 2000);
            using (var host = fixture.StartHost())
            {
                host.Run("new", "to bob@example.org", "attach " + report, "attach " + photo);
                var click = host.Send("click SelveNor_button_OptionAttachAll", "print");

                var dialog = fixture.WaitForForm<frmAskUploadAttachments>();
                fixture.Invoke(() =>
                {
                    var list = PluginFixture.Find<System.Windows.Forms.ListView>(dialog, "lvAttachments");
                    foreach (System.Windows.Forms.ListViewItem item in list.Items)
                        item.Checked = item.Text.StartsWith("report");
                    PluginFixture.Find<System.Windows.Forms.Button>(dialog, "btnUpload").PerformClick();
                    return true;
                });
                string answer = click.Result;

                Assert.Contains("attachment: report.pdf.selvenor", answer);
                Assert.Contains("attachment: photo.jpg 2000 bytes", answer);
                Assert.DoesNotContain("attachment: report.pdf 4000 bytes", answer);
            }
        }
    }
}
