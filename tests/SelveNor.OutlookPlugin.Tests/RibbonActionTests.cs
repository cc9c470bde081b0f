/*
 * Drives a started plugin host through ribbon clicks and checks what each click produced. One test
 * reads the printed mail back for a request link under the server's base URL. The other test waits
 * for the options form the click opens, reads its login label and cancels the form. Both tests get
 * the host, the server and form lookup from the shared "Plugin" collection fixture, and each
 * disposes its host at the end of its using block.
 */
using System.Windows.Forms;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    [Collection("Plugin")]
    public class RibbonActionTests
    {
        private readonly PluginFixture fixture;

        public RibbonActionTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Insert File Request asks the agent for a file request of the server and puts its link in the body.</summary>
        [Fact]
        public void InsertFileRequestPutsTheServersRequestLinkInTheBody()
        {
            using (var host = fixture.StartHost())
            {
                string answer = host.Run("new", "to bob@example.org", "click SelveNor_button_OptionFileRequest", "print");

                // Escaping the base URL makes its dots and slashes match literally; after it the
                // link must go on with "requests/" and at least one lowercase hex digit.
                Assert.Matches("body: " + System.Text.RegularExpressions.Regex.Escape(fixture.Server.BaseUrl) + "requests/[0-9a-f]+", answer);
            }
        }

        /// <summary>Setup opens the agent's options for the signed-in user.</summary>
        [Fact]
        public void SetupOpensTheAgentsOptions()
        {
            using (var host = fixture.StartHost())
            {
                host.Run("new", "click SelveNor_button_OptionSetup2");

                var options = fixture.WaitForForm<frmOptions>();
                // The label is read before Cancel is clicked, and both happen in the one function
                // handed to fixture.Invoke, so the text is captured before the form is dismissed.
                string user = fixture.Invoke(() =>
                {
                    string text = PluginFixture.Find<Label>(options, "lblLoginName").Text;
                    PluginFixture.Find<Button>(options, "btnCancel").PerformClick();
                    return text;
                });

                // The label must show the user name the fixture's server signs in with.
                Assert.Equal(ServerStandIn.User, user);
            }
        }
    }
}
