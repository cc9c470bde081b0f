using System;
using System.IO;
using Microsoft.Win32;
using SelveNor.Windows;
using Xunit;

namespace SelveNor.Windows.Tests
{
    /// <summary>
    /// The class factory bootstrapped as the program does it (WindowsBootstrapper), with the policy DataFolder
    /// (HKCU\Software\SelveNor\SFT, Mono's registry) pointing at a fresh folder.
    /// </summary>
    public sealed class BootstrappedFactory : IDisposable
    {
        public const string PolicyKey = @"Software\SelveNor\SFT";
        public const string TestPolicyName = "SelveNorTestsPolicyValue";
        public const string WcfHttpPolicy = "SelveNorAgentV3EndpointHttpUploaderService";

        public BootstrappedFactory()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "selvenor-windows-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                key.SetValue("DataFolder", DataFolder);
                key.SetValue(TestPolicyName, "from-registry");
                key.SetValue(TestPolicyName + "Bool", "1");
                // 1 KB chunks, so that a small file goes up in several chunks
                key.SetValue("UploadChunksKB", 1);
                key.SetValue(WcfHttpPolicy, "http://127.0.0.1:8733/SelveNorTests/{serviceId}");
            }
            ClassFactory.Bootstrap(new WindowsBootstrapper());
            Server = new ServerStandIn();
        }

        /// <summary>The server stand-in (stubs/server) with the user tester@example.com / secret.</summary>
        public ServerStandIn Server { get; }

        public string DataFolder { get; }

        public IClassFactory Factory => ClassFactory.Instance;

        private System.Threading.Tasks.Task login;

        /// <summary>Signs the program's settings in to the server stand-in once, as the sign-in dialog does.</summary>
        public System.Threading.Tasks.Task EnsureLoggedInAsync()
        {
            lock (this)
            {
                return login ?? (login = Server.SignInAsync(CoreLogic.Instance.SettingsProviderFile.CurrentSettings, Factory));
            }
        }

        public void Dispose()
        {
            Server.ForgetCredentials();
            Server.Dispose();
            ClassFactory.Shutdown();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PolicyKey, true))
            {
                foreach (string name in new[] { "DataFolder", TestPolicyName, TestPolicyName + "Bool", "UploadChunksKB", WcfHttpPolicy })
                {
                    key?.DeleteValue(name, false);
                }
            }
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition(Name)]
    public class BootstrappedCollection : ICollectionFixture<BootstrappedFactory>
    {
        public const string Name = "bootstrapped factory";
    }
}
