using System.Diagnostics;
using System.IO;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.OutlookPlugin.Tests
{
    [Collection("Plugin")]
    public class AgentLinkTests
    {
        private readonly PluginFixture fixture;

        public AgentLinkTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>"SelveNor.Agent.exe /outlookSend FILE" has the running Outlook's add-in open a mail with the file.</summary>
        [Fact]
        public void OutlookSendFromTheAgentOpensAMailWithTheFiles()
        {
            string report = fixture.NewFile("report.pdf", 3000);
            using (var host = fixture.StartHost())
            {
                host.Run("wait 0");
                using (Process second = fixture.StartAgent("/outlookSend", report.Substring(fixture.DataFolder.Length + 1)))
                {
                    Assert.True(second.WaitForExit(60000), "the second start of the agent did not end");
                }

                string answer = host.Run("wait 2", "print");

                Assert.Contains("attachment: report.pdf 3000 bytes", answer);
            }
        }

        /// <summary>
        /// With CloseAgentOnQuitOutlook (1) the add-in keeps pinging the agent while Outlook runs; once Outlook
        /// has quit, the agent sees no operation for the policy's time and ends (it looks every 100 s).
        /// </summary>
        [Fact]
        public void QuittingOutlookEndsTheAgentByPolicy()
        {
            // an agent program of its own, on a port of its own, for Outlook to end
            int port = ServerStandIn.FreePort();
            string[] policies = { "CloseAgentOnQuitOutlook", "CloseAgentOnQuitOutlookTimeoutSec", "RemoteUploadingServiceFactory.pollingThreadSleepSeconds" };
            fixture.SetPolicy("SelveNorAgentV3EndpointHttpUploaderService", $"http://127.0.0.1:{port}/SelveNor/{{serviceId}}");
            fixture.SetPolicy(policies[0], 1);
            fixture.SetPolicy(policies[1], 5);
            fixture.SetPolicy(policies[2], 1);
            try
            {
                using (Process agent = fixture.StartAgent())
                {
                    PluginFixture.WaitUntilListening(port);
                    using (var host = fixture.StartHost())
                    {
                        host.Run("wait 8");
                        Assert.False(agent.HasExited);

                        Assert.True(host.Quit(), "Outlook did not quit");
                    }
                    Assert.True(agent.WaitForExit(150000), "the agent still runs after Outlook quit");
                }
            }
            finally
            {
                foreach (string policy in policies)
                    fixture.SetPolicy(policy, null);
                fixture.SetPolicy("SelveNorAgentV3EndpointHttpUploaderService", $"http://127.0.0.1:{fixture.AgentPort}/SelveNor/{{serviceId}}");
            }
        }
    }
}
