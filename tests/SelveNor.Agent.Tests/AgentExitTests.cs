using System;
using SelveNor.Wcf;
using Xunit;

namespace SelveNor.Agent.Tests
{
    /// <summary>
    /// TerminateAgent (the add-in's and /exit's call) while the running agent shows a modal dialog: the agent in
    /// its own process, as the README starts it.
    /// </summary>
    public class AgentExitTests : IClassFixture<AgentJobsFixture>
    {
        private readonly AgentJobsFixture fixture;

        public AgentExitTests(AgentJobsFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ExitEndsTheAgentWhileItsOptionsDialogIsOpen()
        {
            fixture.SignIn();
            var agent = fixture.StartAgent();
            try
            {
                // the add-in's Setup: the options dialog opens modal in the agent, and the call does not wait for it
                using (var service = ClassFactory.Instance.CreatePolicy<WcfHelper>())
                {
                    service.UploaderFactory = ClassFactory.Instance.CreatePolicy<ConnectUploaderServiceFactory>();
                    service.ExecuteAction(s => ((IUploaderServiceUI)s).DisplayConfigDialog(null, DisplayConfigRequest.Async));
                }

                Assert.True(AgentJobsFixture.SecondStart("/exit"));
                Assert.True(agent.WaitForExit(30000), "the agent did not end");
            }
            finally
            {
                AgentJobsFixture.EndAgent(agent);
            }
        }
    }
}
