using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SelveNor.Fta;
using SelveNor.Settings;
using SelveNor.Wcf;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.WinForms.Tests
{
    /// <summary>
    /// The class factory bootstrapped with the WinForms UI bootstrapper over a fresh data folder, not signed in,
    /// and the server stand-in.
    /// </summary>
    public sealed class SignInFixture : IDisposable
    {
        private const string PolicyKey = @"Software\SelveNor\SFT";

        public SignInFixture()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "selvenor-signin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                key.SetValue("DataFolder", DataFolder);
            }
            // a localization factory of its own: the bootstrapper adds loaders bound to this class factory
            SelveNor.Localization.LocalizationFactory.Instance = null;
            ClassFactory.Bootstrap(new WindowsUiBootstrapper());
            Server = new ServerStandIn();
        }

        public string DataFolder { get; }

        public ServerStandIn Server { get; }

        /// <summary>The settings signed out, with the stand-in's address, saved (the provider reloads them when the file changes).</summary>
        public ISettingsProvider SignedOut()
        {
            var provider = MigrationUtils.Instance.SettingsProvider;
            provider.CurrentSettings.Logout(true);
            provider.CurrentSettings.DefaultBaseUrl = Server.BaseUrl;
            provider.Save();
            // the settings file watcher reloads the file some 100 ms after each write, replacing the settings object:
            // a sign-in still running then would lose its key to that reload
            Thread.Sleep(1000);
            return provider;
        }

        public void Dispose()
        {
            Server.Dispose();
            ClassFactory.Shutdown();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PolicyKey, true))
            {
                key?.DeleteValue("DataFolder", false);
            }
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The UI thread of the tests, as the agent's: a message loop with the UI context installed, so that the
    /// library's dialogs opened from other threads run there. One for the whole process (Mono's WinForms
    /// synchronization context posts to the first UI thread only).
    /// </summary>
    internal static class UiThread
    {
        private static readonly object Gate = new object();
        private static Control invoker;

        private static Control Invoker
        {
            get
            {
                lock (Gate)
                {
                    if (invoker == null)
                    {
                        var ready = new ManualResetEventSlim();
                        var thread = new Thread(() =>
                        {
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                            UIContextHelper.Install();
                            invoker = new Control();
                            invoker.CreateControl();
                            ready.Set();
                            Application.Run();
                        }) { IsBackground = true };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        ready.Wait();
                    }
                    return invoker;
                }
            }
        }

        public static void Start()
        {
            Assert.NotNull(Invoker);
        }

        /// <summary>Runs the function on the UI thread (30 s at most).</summary>
        public static T Invoke<T>(Func<T> function)
        {
            var call = Invoker.BeginInvoke(function);
            Assert.True(call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "the UI thread is busy");
            return (T)Invoker.EndInvoke(call);
        }

        /// <summary>Waits until the condition, asked on the UI thread, holds (30 s at most).</summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 300; i++)
            {
                if (Invoke(condition))
                    return;
                Thread.Sleep(100);
            }
            Assert.True(false, "timed out waiting for " + what);
        }

        public static T OpenForm<T>() where T : Form
        {
            T form = null;
            WaitFor(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, typeof(T).Name);
            return form;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }
    }

    public class SignInTests : IClassFixture<SignInFixture>
    {
        private readonly SignInFixture fixture;

        public SignInTests(SignInFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SignInDialogGetsAKeyFromTheServerAndKeepsIt()
        {
            var provider = fixture.SignedOut();
            UiThread.Start();

            // as the agent's Configure command, from a thread that is not the UI thread
            var login = Task.Run(() => MigrationUtils.Instance.UiHelper.ShowLogin(null, provider, ShowLoginBehavior.ShowLoginOnly, DisplayConfigRequest.Synchronous, false));
            var dialog = UiThread.OpenForm<frmConfig>();
            UiThread.Invoke(() =>
            {
                UiThread.Find<TextBox>(dialog, "txtUser").Text = ServerStandIn.User;
                UiThread.Find<TextBox>(dialog, "txtPassword").Text = ServerStandIn.Password;
                UiThread.Find<Button>(dialog, "btnOk").PerformClick();
                return true;
            });
            Assert.True(login.Wait(TimeSpan.FromSeconds(30)), "the sign-in dialog did not close");
            var result = login.Result;

            Assert.Equal(ShowConfigResult.ConfigChanged, result);
            var settings = provider.CurrentSettings;
            Assert.True(settings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.UriAndKey));
            Assert.Equal(ServerStandIn.User, settings.UserName);
            Assert.Equal(ApiKeySource.Manual, settings.ApiKeySource);
            // kept: the settings read again from the data folder hold the same key
            var stored = new SettingsProviderFile(CoreLogic.Instance.SettingsProviderWorker, ClassFactory.Instance).CurrentSettings;
            Assert.Equal(settings.ResolvedApiKey, stored.ResolvedApiKey);

            // a settings file that cannot be read, as an interrupted save leaves it, keeps the agent signed in
            File.WriteAllText(((SettingsProviderFile)provider).FileSettingsPath, "");
            Thread.Sleep(1000);
            Assert.Equal(stored.ResolvedApiKey, provider.CurrentSettings.ResolvedApiKey);
            provider.Save();
        }

        [Fact]
        public void ProbeOfAServerWithSessionKeysOffersItsWebSignInPage()
        {
            var controller = new LoginController(fixture.SignedOut().CurrentSettings, null);
            var baseUri = new Uri(fixture.Server.BaseUrl);

            var error = controller.SetResultFromWorker(new RunWorkerCompletedEventArgs(LoginController.RunPollSaml(baseUri), null, false));

            Assert.Null(error);
            Assert.True(controller.ServerContacted);
            // a server with session keys signs in through its page, not by the password API; SAML it does not offer
            Assert.True(controller.SessionLoginSupported);
            Assert.False(controller.APILoginSupported);
            Assert.False(controller.SamlSupported);
            Assert.False(controller.PerformSamlAutoLogin);
            // the sign-in page is the one the server reported (settings/api_web/auth_url), not the default path
            Assert.Equal(new Uri(baseUri, "auth"), controller.ToSamlApi(baseUri, WebLoginFlowVersion.Session, SamlOperation.Login));
        }
    }
}
