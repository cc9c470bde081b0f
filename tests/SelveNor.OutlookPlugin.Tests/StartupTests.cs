/*
 * Writes a replacement compose-ribbon XML into the RibbonXML.V3 subfolder of the fixture's data
 * folder before the host starts. It then asks the host for the ribbon's control state and the
 * markup it serves for the compose ribbon. The folder is deleted in finally, so later hosts in the
 * "Plugin" collection start without the replacement.
 */
using System.IO;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    [Collection("Plugin")]
    public class StartupTests
    {
        private readonly PluginFixture fixture;

        public StartupTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Outlook loads the add-in; the compose ribbon takes the replacement markup from the shared folder.</summary>
        [Fact]
        public void StartupBuildsTheRibbonWithTheCustomRibbonXml()
        {
            string folder = Path.Combine(fixture.DataFolder, "RibbonXML.V3");
            Directory.CreateDirectory(folder);
            // The file name matches the ribbon id the host is asked about.
            File.WriteAllText(Path.Combine(folder, "Microsoft.Outlook.Mail.Compose.xml"),
                "<ribbon><tabs><tab idMso=\"TabNewMailMessage\"><group id=\"SelveNor_Custom_Group\" label=\"Secure files\">" +
                "<button id=\"SelveNor_button_OptionAttach\" size=\"large\"/></group></tab></tabs></ribbon>");
            try
            {
                using (var host = fixture.StartHost())
                {
                    string answer = host.Run("new", "ribbon", "ribbonxml Microsoft.Outlook.Mail.Compose");

                    // The button from the replacement must be present, visible and enabled.
                    Assert.Contains("ribbon: SelveNor_button_OptionAttach visible=True enabled=True", answer);
                    // the replacement's group, its button wired to the add-in's callbacks
                    Assert.Contains("<group id=\"SelveNor_Custom_Group\" label=\"Secure files\"", answer);
                    // The served button keeps its size but gets a "_wrapped" suffix and the common
                    // action callback. The routing rules in RulesTests strip that suffix again.
                    Assert.Contains("<button id=\"SelveNor_button_OptionAttach_wrapped\" size=\"large\" onAction=\"onActionCommon_Callback\"", answer);
                }
            }
            finally
            {
                // The folder is deleted recursively because it holds the XML file.
                Directory.Delete(folder, true);
            }
        }
    }
}
