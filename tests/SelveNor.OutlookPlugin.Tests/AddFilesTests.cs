using System.IO;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    /// <summary>Files added to a mail through Outlook's own ways (Attach File, Paste, Ctrl+V, drag and drop) reach the add-in.</summary>
    [Collection("Plugin")]
    public class AddFilesTests
    {
        private readonly PluginFixture fixture;

        public AddFilesTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Attach File opens the agent's file dialog instead of Outlook's; pasted files (Paste, Ctrl+V) are attached
        /// by the add-in, a large one secured by the auto-upload rules.
        /// </summary>
        [Fact]
        public void AttachFileAndPasteGoThroughTheAddIn()
        {
            string small = fixture.NewFile("small.txt", 100);
            string large = fixture.NewFile("large.bin", 700 * 1024);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(small), "chosen.txt"), "chosen");
            fixture.BrowseFrom(Path.GetDirectoryName(small));
            // files from 600 KB up are large (by default from 10 MB)
            fixture.SetPolicy("AutoUploadInKb", 600);
            try
            {
                using (var host = fixture.StartHost())
                {
                    host.Run("new");
                    var attach = host.Send("command AttachFile");
                    fixture.AnswerFileDialog("Open", "\"chosen.txt\"");
                    Assert.Contains("built-in command cancelled by the add-in", attach.Result);

                    string answer = host.Run("copy " + small, "command Paste", "copy " + large, "key Ctrl+V", "print");

                    Assert.Contains("built-in command cancelled by the add-in", answer);
                    Assert.Contains("shortcut taken by the add-in", answer);
                    Assert.Contains("attachment: chosen.txt 6 bytes", answer);
                    Assert.Contains("attachment: small.txt 100 bytes", answer);
                    Assert.Contains("attachment: large.bin.selvenor", answer);
                }
            }
            finally
            {
                fixture.SetPolicy("AutoUploadInKb", null);
            }
        }

        /// <summary>Files dropped on the compose window go to the add-in's drop callback: a large one is secured, a small one attached.</summary>
        [Fact]
        public void DroppedFilesGoToTheAddInsDropCallback()
        {
            string small = fixture.NewFile("dropped.txt", 100);
            string large = fixture.NewFile("dropped.bin", 700 * 1024);
            // the add-in intercepts drops (the fixture turns that off for the other jobs); files from 600 KB up are large
            fixture.SetPolicy("NoInterceptDragDrop", 0);
            fixture.SetPolicy("AutoUploadInKb", 600);
            try
            {
                using (var host = fixture.StartHost())
                {
                    string answer = host.Run("new", "drop " + small, "drop " + large, "print");

                    Assert.DoesNotContain("drop not taken", answer);
                    Assert.Contains("attachment: dropped.txt 100 bytes", answer);
                    Assert.Contains("attachment: dropped.bin.selvenor", answer);
                }
            }
            finally
            {
                fixture.SetPolicy("NoInterceptDragDrop", 1);
                fixture.SetPolicy("AutoUploadInKb", null);
            }
        }
    }
}
