/*
 * Each test gets its own instance, since xUnit builds a new instance per test. The constructor
 * saves the three policy values, writes the test's own values and bootstraps the start-up helper.
 * Tests connect as a second start without retries, so a service that is not listening fails at
 * once. Dispose disposes the helper and shuts down the class factory. It then restores each saved
 * value, deleting those that did not exist before, and removes the data folder.
 */
using System;
using System.IO;
using System.ServiceModel;
using Microsoft.Win32;
using SelveNor.Wcf;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.Agent.Tests
{
    /// <summary>
    /// The agent's start-up path (WindowsAgentStartupHelper) with its WCF service on a loopback HTTP endpoint,
    /// set by policy in HKCU\Software\SelveNor\SFT (Mono's registry) as the README sets it; net.pipe is off.
    /// A caller reaches it as a second start of the agent does (Program.ProcessArgs).
    /// </summary>
    public sealed class AgentStartupTests : IDisposable
    {
        private const string PolicyKey = @"Software\SelveNor\SFT";
        private const string NetPipePolicy = "SelveNorAgentV3EndpointNetPipeUploaderService";
        private const string HttpPolicy = "SelveNorAgentV3EndpointHttpUploaderService";
        private const string DataFolderPolicy = "DataFolder";

        /// <summary>
        /// Being static, one port is chosen when the type is first used and is shared by every
        /// instance in the run.
        /// </summary>
        private static readonly int Port = ServerStandIn.FreePort();
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "selvenor-agent-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each slot holds null when that value was absent before the test. The order matches the
        /// names array in Dispose.
        /// </summary>
        private readonly object[] savedPolicies;
        private readonly WindowsAgentStartupHelper startupHelper;

        public AgentStartupTests()
        {
            Directory.CreateDirectory(dataFolder);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                // GetValue returns null for a missing value, which Dispose later reads as
                // "delete".
                savedPolicies = new[] { key.GetValue(NetPipePolicy), key.GetValue(HttpPolicy), key.GetValue(DataFolderPolicy) };
                key.SetValue(NetPipePolicy, "");
                key.SetValue(HttpPolicy, $"http://127.0.0.1:{Port}/SelveNor/{{serviceId}}");
                key.SetValue(DataFolderPolicy, dataFolder);
            }
            startupHelper = WindowsAgentStartupHelper.RunBootstrapper();
        }

        /// <summary>Program.ProcessArgs' connection to a running agent.</summary>
        private static WcfHelper ConnectAsSecondStart()
        {
            var wcfHelper = ClassFactory.Instance.CreatePolicy<WcfHelper>();
            wcfHelper.UploaderFactory = ClassFactory.Instance.CreatePolicy<ConnectUploaderServiceFactory>();
            // With no retries, a missing endpoint fails on the first attempt.
            wcfHelper.RetryConnectAttempts = 0;
            return wcfHelper;
        }

        [Fact]
        public void PingAndVerifyVersionReachTheHostedService()
        {
            // Initializing starts hosting the WCF service on the policy's HTTP endpoint.
            startupHelper.InitializeOnBackgroundThread();

            string version = null;
            using (var wcfHelper = ConnectAsSecondStart())
            {
                wcfHelper.ExecuteAction(s => s.Ping());
                wcfHelper.ExecuteAction(s => version = s.VerifyVersion("1.0", null));
            }

            // The agent answers with its own application version, which here is the test process's
            // own version.
            Assert.Equal(Utils.EnvironmentInfo.AppVersion.ToString(), version);
            Assert.NotNull(startupHelper.UploaderService.LastOperation);
        }

        [Fact]
        public void NoServiceIsReachableBeforeStartOrAfterDispose()
        {
            // Program.ProcessArgs reads EndpointNotFoundException as "no agent running" and starts its own.
            using (var wcfHelper = ConnectAsSecondStart())
            {
                Assert.Throws<EndpointNotFoundException>(() => wcfHelper.ExecuteAction(s => s.Ping()));
            }

            startupHelper.InitializeOnBackgroundThread();
            // Disposing the helper must close the host, so the ping below fails again.
            startupHelper.Dispose();

            using (var wcfHelper = ConnectAsSecondStart())
            {
                Assert.Throws<EndpointNotFoundException>(() => wcfHelper.ExecuteAction(s => s.Ping()));
            }
        }

        public void Dispose()
        {
            startupHelper.Dispose();
            ClassFactory.Shutdown();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                string[] names = { NetPipePolicy, HttpPolicy, DataFolderPolicy };
                for (int i = 0; i < names.Length; i++)
                {
                    // A null slot means the value was absent before the test, so it is deleted;
                    // otherwise the saved value is written back.
                    if (savedPolicies[i] == null)
                        key.DeleteValue(names[i], false);
                    else
                        key.SetValue(names[i], savedPolicies[i]);
                }
            }
            try { Directory.Delete(dataFolder, true); } catch (IOException) { }
        }
    }
}
