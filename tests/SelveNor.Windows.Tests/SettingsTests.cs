/*
 * Checks settings through the shared bootstrapped fixture. A value saved by the factory's provider
 * is read back by a fresh provider from the file in the data folder. Policy values come from the
 * registry key the fixture filled, and the agent's WCF endpoints are built from policy.
 */
using System.IO;
using System.Linq;
using SelveNor.Settings;
using Xunit;

namespace SelveNor.Windows.Tests
{
    [Collection(BootstrappedCollection.Name)]
    public class SettingsTests
    {
        private readonly BootstrappedFactory fixture;

        public SettingsTests(BootstrappedFactory fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SavedSettingsAreReadBackFromTheDataFolder()
        {
            var provider = fixture.Factory.CreatePolicy<ISettingsProvider>();
            provider.CurrentSettings.PreferredSenderAlias = "Saved Alias";
            provider.Save();

            // A new provider instead of the factory's ensures the value comes from the file on
            // disk rather than from memory.
            var fresh = new SettingsProviderFile(CoreLogic.Instance.SettingsProviderWorker, fixture.Factory);
            Assert.Equal("Saved Alias", fresh.CurrentSettings.PreferredSenderAlias);
            Assert.True(File.Exists(Path.Combine(fixture.DataFolder, SettingsProviderFile.FileSettingsName)));
        }

        [Fact]
        public void PolicyValuesComeFromTheRegistry()
        {
            var policy = fixture.Factory.CreatePolicy<ISharedSettingsValueProvider>();
            // The name is upper-cased yet still found, so policy names are matched regardless of
            // case; a name that is not set yields null.
            Assert.Equal("from-registry", policy.GetStringPolicySetting(BootstrappedFactory.TestPolicyName.ToUpperInvariant()));
            Assert.True(policy.GetBoolPolicySetting(BootstrappedFactory.TestPolicyName + "Bool"));
            Assert.Null(policy.GetStringPolicySetting("SelveNorTestsPolicyNotSet"));
        }

        [Fact]
        public void WcfEndpointsOfTheAgentComeFromPolicy()
        {
            var parameters = fixture.Factory.CreatePolicy<Wcf.IWcfConnectionParameters>();
            var uris = parameters.ServiceBindings().Select(b => string.Join(" ", b.Uri)).ToArray();
            Assert.Equal(2, uris.Length);
            Assert.StartsWith("net.pipe://localhost/SelveNor/UploaderServiceV3_", uris[0]);
            Assert.StartsWith("http://127.0.0.1:8733/SelveNorTests/UploaderService_", uris[1]);
        }
    }
}
