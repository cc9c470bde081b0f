/*
 * The AgentJobsFixture writes the agent's policy values under the current user's registry key and
 * bootstraps this process as an agent start. The policy values are an empty net.pipe endpoint, a
 * loopback HTTP endpoint on a free port, and a fresh temp data folder. It also creates a
 * ServerStandIn. xUnit builds one fixture per test class through IClassFixture, so every
 * AgentJobsTests test shares its folder, settings and startup helper. Tests either drive that
 * in-process helper or start the real agent executable and talk to it through SecondStart. Private
 * members of Program and its nested types are reached by reflection. Dispose undoes the setup:
 * helper, server, class factory, then registry values and folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelveNor.Fta;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;
using SelveNor.Wcf;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.Agent.Tests
{
    /// <summary>
    /// Policies as the README sets them (loopback WCF endpoint, net.pipe off, own data folder), the server stand-in,
    /// and this process bootstrapped as a start of the agent is before it looks for a running one (Program.Main).
    /// </summary>
    public sealed class AgentJobsFixture : IDisposable
    {
        /// <summary>
        /// This is the same key AgentStartupTests writes. Here the values are deleted at Dispose
        /// rather than restored to what was there before.
        /// </summary>
        private const string PolicyKey = @"Software\SelveNor\SFT";
        /// <summary>
        /// The order is fixed: the constructor writes index 0 as the net.pipe endpoint, 1 as the
        /// HTTP endpoint and 2 as the data folder, and Dispose deletes each name in turn.
        /// </summary>
        private static readonly string[] Policies = { "SelveNorAgentV3EndpointNetPipeUploaderService", "SelveNorAgentV3EndpointHttpUploaderService", "DataFolder" };

        public AgentJobsFixture()
        {
            // The "N" format gives 32 hex digits without hyphens, so each fixture gets its own
            // folder and leftovers of another run cannot collide with it.
            DataFolder = Path.Combine(Path.GetTempPath(), "selvenor-agent-jobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            int port = ServerStandIn.FreePort();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                key.SetValue(Policies[0], "");
                key.SetValue(Policies[1], $"http://127.0.0.1:{port}/SelveNor/{{serviceId}}");
                key.SetValue(Policies[2], DataFolder);
            }
            // the static localization factory afresh: earlier bootstraps in this process left loaders over their disposed factories in it
            Localization.LocalizationFactory.Instance = null;
            // This runs after the registry writes, so the bootstrap reads the test's endpoints and
            // data folder.
            StartupHelper = WindowsAgentStartupHelper.RunBootstrapper();
            Server = new ServerStandIn();
        }

        public string DataFolder { get; }

        public ServerStandIn Server { get; }

        internal WindowsAgentStartupHelper StartupHelper { get; }

        /// <summary>Signs the agent's settings (data folder) in to the stand-in, as the sign-in dialog does.</summary>
        public SharedSettings SignIn()
        {
            // SignIn blocks on the async sign-in through Utils.TaskWait. It returns the same
            // settings object, so callers can read its ResolvedApiKey afterwards.
            var settings = MigrationUtils.Instance.CurrentSettings;
            Utils.TaskWait(Server.SignInAsync(settings, ClassFactory.Instance));
            return settings;
        }

        /// <summary>A second start of the agent in this process: Program.ProcessArgs, true when that start would stop.</summary>
        public static bool SecondStart(params string[] args)
        {
            // ProcessArgs is private static and is always called with true as its second argument.
            // An exception thrown inside it reaches the caller wrapped in a
            // TargetInvocationException, which is why StartAgent catches that type.
            return (bool)typeof(Program).GetMethod("ProcessArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args, true });
        }

        /// <summary>The agent started as README says, in another process and folder; returned once its service answers.</summary>
        public Process StartAgent()
        {
            // The path is resolved from the test's output folder four levels up to the agent's
            // Debug build, so the agent must have been built in Debug first.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../007_SelveNor/bin/Debug/SelveNor.Agent.exe"));
            // Mono.Runtime exists only under Mono. There the executable is passed, quoted, as an
            // argument to mono; otherwise it is started directly with no arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var agent = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\"" : "")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Empty handlers with asynchronous reads keep draining the redirected output and error
            // pipes. Without them the child could block once a pipe buffer filled.
            agent.OutputDataReceived += (s, e) => { };
            agent.ErrorDataReceived += (s, e) => { };
            agent.BeginOutputReadLine();
            agent.BeginErrorReadLine();
            // The loop polls up to 300 times at 100 ms, about 30 seconds, and stops early if the
            // process has already exited.
            for (int i = 0; i < 300 && !agent.HasExited; i++)
            {
                try
                {
                    // A /silent second start returns true only once the running agent answers.
                    // Attempts made before its service listens fail or return false and are
                    // retried.
                    if (SecondStart("/silent"))
                        return agent;
                }
                catch (TargetInvocationException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the agent did not start");
        }

        /// <summary>
        /// EndAgent asks for /exit only while the process still runs. It kills the process if it
        /// has not ended within 30 seconds, then disposes it. Tests call it from finally blocks, so
        /// the agent is cleaned up even when an assertion fails.
        /// </summary>
        public static void EndAgent(Process agent)
        {
            if (!agent.HasExited)
                SecondStart("/exit");
            if (!agent.WaitForExit(30000))
                agent.Kill();
            agent.Dispose();
        }

        public void Dispose()
        {
            // The helper and server are disposed before ClassFactory.Shutdown. Passing false to
            // DeleteValue lets a missing name pass without an exception.
            StartupHelper.Dispose();
            Server.ForgetCredentials();
            Server.Dispose();
            ClassFactory.Shutdown();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                foreach (string name in Policies)
                    key.DeleteValue(name, false);
            }
            // An IOException while deleting is swallowed, so a folder still in use does not fail
            // the teardown.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    public class AgentJobsTests : IClassFixture<AgentJobsFixture>
    {
        private readonly AgentJobsFixture fixture;

        public AgentJobsTests(AgentJobsFixture fixture)
        {
            this.fixture = fixture;
        }

        private string CreateFile(string name, int length)
        {
            // An 8-hex-digit prefix keeps repeated names apart. For example, CreateFile("c.txt",
            // 5000) writes something like 1a2b3c4d-c.txt in the data folder.
            string path = Path.Combine(fixture.DataFolder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
            var bytes = new byte[length];
            // Seeding Random with the length makes the content repeatable for a given size. Tests
            // compare the bytes later.
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>The path as a name relative to this process's folder (a full path here starts with '/', a switch).</summary>
        private static string Relative(string path)
        {
            // The trailing separator makes the Uri a folder; without it MakeRelativeUri would
            // resolve from the parent. For example, folder /home/u/bin/ and path /tmp/a b.txt give
            // ../../../tmp/a%20b.txt, which unescaping turns into ../../../tmp/a b.txt.
            var folder = new Uri(Environment.CurrentDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(folder.MakeRelativeUri(new Uri(path)).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            // The loop polls 300 times at 100 ms, about 30 seconds, and then fails the test with
            // the given description.
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return;
                Thread.Sleep(100);
            }
            Assert.True(false, "timed out waiting for " + what);
        }

        /// <summary>
        /// The form is set by the UI thread in the /config test and read from the test thread. It
        /// stays null until then, which is why OpenForm checks it first.
        /// </summary>
        private Form mainForm;

        /// <summary>
        /// Control.Invoke runs the function on the thread that owns mainForm and blocks until it
        /// returns. The result comes back as object and is cast to T.
        /// </summary>
        private T OnUi<T>(Func<T> function) => (T)mainForm.Invoke(function);

        private T OpenForm<T>() where T : Form
        {
            T form = null;
            // The form is assigned inside the condition, so the visible form found on the UI
            // thread is the one returned. Application.OpenForms is read there, not on the test
            // thread.
            WaitFor(() => mainForm?.IsHandleCreated == true &&
                (form = OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) != null, typeof(T).Name);
            return form;
        }

        /// <summary>
        /// The search recurses into child controls. Single throws when no control or more than one
        /// control has that name.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        [Fact]
        public void ConfigStartSignsInWithTheServersErrorKeepsTheKeyAndSignOutClearsIt()
        {
            var provider = MigrationUtils.Instance.SettingsProvider;
            // Signing out and pointing the default URL at the server before saving makes the start
            // find no key and talk to the ServerStandIn.
            provider.CurrentSettings.Logout(true);
            provider.CurrentSettings.DefaultBaseUrl = fixture.Server.BaseUrl;
            provider.Save();
            // The registered IUiHelper is captured here so the finally block can reregister it
            // after the UI thread registers its own.
            var uiHelper = ClassFactory.Instance.CreatePolicy<IUiHelper>();

            // the agent's start after its bootstrap (Program.Main with /config): main window, UI context, message loop
            var currentInstance = typeof(Program).GetField("currentProgramInstance", BindingFlags.NonPublic | BindingFlags.Static);
            // Program's private static instance points at the fixture's helper for the length of
            // the test and is cleared in finally.
            currentInstance.SetValue(null, fixture.StartupHelper);
            var main = new Thread(() =>
            {
                using (var form = new frmViewOperations())
                {
                    form.InitializeHandle();
                    UIContextHelper.Install();
                    UiHelperWinFormBase.Register();
                    // LaunchMainForm blocks, running the message loop, until Application.Exit.
                    fixture.StartupHelper.RequestedStartupScreen = true;
                    // mainForm is set before the loop starts, and its handle already exists, so
                    // OpenForm can marshal calls onto this thread.
                    mainForm = form;
                    fixture.StartupHelper.LaunchMainForm(form, false);
                }
            });
            // WinForms needs an STA thread. As a background thread it cannot keep the test process
            // alive if the loop never ends.
            main.SetApartmentState(ApartmentState.STA);
            main.IsBackground = true;
            main.Start();
            try
            {
                var signIn = OpenForm<frmConfig>();
                // OnUi takes a Func, so the action returns a dummy true.
                OnUi(() =>
                {
                    Find<TextBox>(signIn, "txtUser").Text = ServerStandIn.User;
                    Find<TextBox>(signIn, "txtPassword").Text = "wrong";
                    Find<Button>(signIn, "btnOk").PerformClick();
                    return true;
                });
                // The label must show the server's message exactly. After the failed attempt, no
                // key may have been stored.
                WaitFor(() => OnUi(() => Find<Label>(signIn, "lblStatus").Text) == "Incorrect email or password", "the server's error");
                Assert.True(string.IsNullOrEmpty(MigrationUtils.Instance.CurrentSettings.ResolvedApiKey));
                OnUi(() =>
                {
                    Find<TextBox>(signIn, "txtPassword").Text = ServerStandIn.Password;
                    Find<Button>(signIn, "btnOk").PerformClick();
                    return true;
                });
                // The dialog counts as closed when it is either disposed or only hidden.
                WaitFor(() => OnUi(() => signIn.IsDisposed || !signIn.Visible), "the sign-in dialog to close");
                Assert.False(string.IsNullOrEmpty(MigrationUtils.Instance.CurrentSettings.ResolvedApiKey));

                // Configure when signed in opens the options; Sign out there drops the key and offers the sign-in again
                var configure = Task.Run(() => MigrationUtils.Instance.UiHelper.ShowLogin(null, MigrationUtils.Instance.SettingsProvider,
                    ShowLoginBehavior.Default, DisplayConfigRequest.Synchronous, false));
                // ShowLogin runs synchronously on a pool thread, which leaves the test thread free
                // to drive the dialogs it opens.
                var options = OpenForm<frmOptions>();
                OnUi(() =>
                {
                    var logout = Find<LinkLabel>(options, "lnkLogout");
                    // LinkLabel has no PerformClick, so its protected OnLinkClicked is invoked by
                    // reflection with the first link, as a user click would raise it.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(logout, new object[] { new LinkLabelLinkClickedEventArgs(logout.Links[0]) });
                    return true;
                });
                var again = OpenForm<frmConfig>();
                OnUi(() => { Find<Button>(again, "btnCancel").PerformClick(); return true; });
                // The wait is bounded to 30 seconds so a dialog left open fails the test instead
                // of hanging it.
                Assert.True(configure.Wait(TimeSpan.FromSeconds(30)), "the configuration did not end");

                Assert.Equal(ShowConfigResult.ConfigChanged, configure.Result);
                Assert.True(string.IsNullOrEmpty(MigrationUtils.Instance.CurrentSettings.ResolvedApiKey));
                // A fresh SettingsProviderFile reads the stored settings back, so the check covers
                // what was persisted and not only the settings in memory.
                var stored = new SettingsProviderFile(CoreLogic.Instance.SettingsProviderWorker, ClassFactory.Instance).CurrentSettings;
                Assert.True(string.IsNullOrEmpty(stored.ResolvedApiKey));
            }
            finally
            {
                // Ending the message loop lets LaunchMainForm return and the using block dispose
                // the form, so the thread can finish within the join.
                OnUi(() => { Application.Exit(); return true; });
                Assert.True(main.Join(TimeSpan.FromSeconds(30)), "the agent did not end");
                ClassFactory.Instance.Reregister(uiHelper);
                currentInstance.SetValue(null, null);
            }
        }

        [Fact]
        public void SecondStartHandsItsFilesToTheRunningAgentWhichUploadsThemZipped()
        {
            var settings = fixture.SignIn();
            string first = CreateFile("c.txt", 5000), second = CreateFile("d.pdf", 7000);
            var agent = fixture.StartAgent();
            try
            {
                // an account without file links sends the files as a message, where /zip applies
                MigrationUtils.Instance.CurrentSettings.CanUseFileLinks = false;
                // The running agent takes the job, so this start returns true and stops.
                Assert.True(AgentJobsFixture.SecondStart("/silent", "/zip", Relative(first), Relative(second)));

                // This is the archive name the test expects: the first file's name with a .zip
                // extension. For example, 1a2b3c4d-c.txt becomes 1a2b3c4d-c.zip.
                string zipName = Path.GetFileName(Path.ChangeExtension(first, "zip"));
                JToken zip = null;
                using (var client = new WebClient())
                {
                    // Basic authentication carries the Base64 of ASCII "<api key>:x".
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(settings.ResolvedApiKey + ":x"));
                    // The unattached attachments are polled until one is named zipName. That
                    // entry, with its id, is kept in zip.
                    WaitFor(() => (zip = JObject.Parse(client.DownloadString(fixture.Server.BaseUrl + "attachments/unattached"))["attachments"]
                        .FirstOrDefault(a => (string)a["filename"] == zipName)) != null, zipName + " on the server");
                }
                string url = null;
                using (var service = ClassFactory.Instance.CreatePolicy<WcfHelper>())
                {
                    service.UploaderFactory = ClassFactory.Instance.CreatePolicy<ConnectUploaderServiceFactory>();
                    // The running agent is asked over WCF for a file link URL to the uploaded
                    // archive, expiring three days from today.
                    service.ExecuteAction(s => url = s.CreateFileLinkUrl(new CreateFileLinkParameters
                    {
                        AttachmentId = (string)zip["id"], Expiration = DateTime.Today.AddDays(3), FileLinkParameters = new FileLinkParameters()
                    }));
                }
                using (var client = new WebClient())
                using (var archive = new ZipArchive(new MemoryStream(client.DownloadData(url))))
                {
                    foreach (string path in new[] { first, second })
                    {
                        using (var entry = new MemoryStream())
                        {
                            // Entries are looked up by bare file name, and each one's bytes must
                            // equal the original file's.
                            archive.GetEntry(Path.GetFileName(path)).Open().CopyTo(entry);
                            Assert.Equal(File.ReadAllBytes(path), entry.ToArray());
                        }
                    }
                }
            }
            finally
            {
                AgentJobsFixture.EndAgent(agent);
            }
        }

        [Fact]
        public void SecondStartWithoutArgumentsShowsTheRunningWindowAndExitEndsTheAgent()
        {
            fixture.SignIn();
            var agent = fixture.StartAgent();
            try
            {
                // true: the running agent showed its window, so this start stops
                Assert.True(AgentJobsFixture.SecondStart());
                // The /exit start returns true, and the agent process must then end within 30
                // seconds.
                Assert.True(AgentJobsFixture.SecondStart("/exit"));
                Assert.True(agent.WaitForExit(30000), "the agent did not end");
            }
            finally
            {
                // The agent has normally exited by now, so EndAgent skips the /exit and only
                // disposes the process.
                AgentJobsFixture.EndAgent(agent);
            }
        }

        [Fact]
        public void OpenOfAPlaceholderOpensItsSourceFile()
        {
            // the source: a program that leaves a mark when the shell opens it
            string mark = Path.Combine(fixture.DataFolder, "opened.txt");
            string source = Path.Combine(fixture.DataFolder, "source.exe");
            // The mark path is embedded in a verbatim string literal, so its backslashes need no
            // escaping in the generated source.
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = source },
                "class P { static void Main() { System.IO.File.WriteAllText(@\"" + mark + "\", \"opened\"); } }");
            Assert.False(compiled.Errors.HasErrors);
            string placeholder = Path.Combine(fixture.DataFolder, "source.exe.selvenor");
            // Backslashes are doubled for JSON. For example, C:\t\source.exe is written as
            // C:\\t\\source.exe.
            File.WriteAllText(placeholder, "{\"SourcePath\":\"" + source.Replace("\\", "\\\\") + "\"}");

            // The return value is not checked; the test only waits for the mark file the source
            // program writes.
            AgentJobsFixture.SecondStart("/open", Relative(placeholder));

            WaitFor(() => File.Exists(mark), "the source file to be opened");
        }

        [Fact]
        public void ArgumentsAreRoutedByModeAndSwitchesMatchCaseSensitively()
        {
            // The private nested ProcessArgsHelper is built with a WcfHelper through its
            // constructor.
            var helperType = typeof(Program).GetNestedType("ProcessArgsHelper", BindingFlags.NonPublic);
            var helper = Activator.CreateInstance(helperType, ClassFactory.Instance.CreatePolicy<WcfHelper>());
            T Field<T>(string name) => (T)helperType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper);

            // Arguments are fed one by one in order, because where a file is routed depends on
            // whether /outlookSend came before it.
            foreach (string arg in new[] { "a.txt", "/Zip", "/byRequest", "/outlookSend", "b.txt", "c.txt", "/silent", "/exit:all" })
                helperType.GetMethod("ProcessArgument").Invoke(helper, new object[] { arg });

            // files before /outlookSend are uploaded, all after it go to Outlook (with full paths); unknown switches are ignored
            Assert.Equal(Path.GetFullPath("a.txt"), Assert.Single(Field<List<FileSourceInfo>>("toUpload")).FilePath);
            // Relative names are resolved against the current directory, as Path.GetFullPath does.
            Assert.Equal(new[] { Path.GetFullPath("b.txt"), Path.GetFullPath("c.txt") }, Field<List<string>>("toOutlook"));
            // "/Zip" differs from "/zip" only in case, so doZip stays false. "/exit:all" still
            // sets IsExit.
            Assert.False(Field<bool>("doZip"));
            Assert.True((bool?)helperType.GetProperty("SilentMode").GetValue(helper));
            Assert.True((bool)helperType.GetProperty("IsExit").GetValue(helper));
        }

        [Fact]
        public void IdleAgentIsClosedByPolicyOnlyAfterItsTimeout()
        {
            var messages = new StringWriter();
            // The listener collects the trace output in a StringWriter, so the test can look for
            // the closing message.
            var listener = new TextWriterTraceListener(messages);
            var currentInstance = typeof(Program).GetField("currentProgramInstance", BindingFlags.NonPublic | BindingFlags.Static);
            // DispatchCloseAgent is a static method on a private nested type and is invoked with
            // the settings as its only argument.
            var dispatch = typeof(frmViewOperations).GetNestedType("AutoShutDownManager", BindingFlags.NonPublic).GetMethod("DispatchCloseAgent");
            // the policy as a server's account settings give it (the registry's names are read once a process)
            var settings = new SharedSettings
            {
                Settings = new ResponseDictionarySettingsProvider(new Dictionary<string, object> { ["CloseAgentOnQuitOutlook"] = 1, ["CloseAgentOnQuitOutlookTimeoutSec"] = 1 })
            };
            // The listener is removed in finally; otherwise it would keep collecting trace output
            // from later tests.
            Trace.Listeners.Add(listener);
            try
            {
                currentInstance.SetValue(null, fixture.StartupHelper);
                // the first tick establishes the last operation, the next within the timeout keeps the agent
                dispatch.Invoke(null, new object[] { settings });
                Assert.NotNull(fixture.StartupHelper.UploaderService.LastOperation);
                // This call comes right after the first one, well within the 1-second timeout, so
                // no close is logged.
                dispatch.Invoke(null, new object[] { settings });
                Assert.DoesNotContain("Closing Agent", messages.ToString());

                // Sleeping 1.5 seconds passes the 1-second CloseAgentOnQuitOutlookTimeoutSec, so
                // the next tick logs the close.
                Thread.Sleep(1500);
                dispatch.Invoke(null, new object[] { settings });
                Assert.Contains("Closing Agent due to CloseAgentOnQuitOutlook", messages.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                currentInstance.SetValue(null, null);
            }
        }

        /// <summary>
        /// This logon helper records each time it is asked and always declines by returning false.
        /// </summary>
        private sealed class DeclinedLogon : ILogonUiHelper
        {
            public int Asked;

            public bool UiShowLogon(ISettingsProvider settingProvider, bool showSynchronous)
            {
                Asked++;
                return false;
            }
        }

        [Fact]
        public void KeyTheServerRefusesIsDroppedAndItsErrorReported()
        {
            var settings = fixture.SignIn();
            // A key the server does not know is set and saved, so the next request is refused.
            settings.PersistedApiKey = "not-a-key-of-this-server";
            MigrationUtils.Instance.SettingsProvider.Save();
            var logon = new DeclinedLogon();
            // The registered logon helper is captured so the finally block can restore it.
            var original = ClassFactory.Instance.CreatePolicy<ILogonUiHelper>();
            ClassFactory.Instance.Reregister<ILogonUiHelper>(logon);
            try
            {
                Exception ex;
                using (var uploader = new Uploader(ClassFactory.Instance))
                {
                    // the list of earlier uploads (Resend) as the agent asks for it
                    ex = Record.Exception(() => Utils.TaskWait(new UploaderWorker(uploader).GetAttachmentInformationAsync()));
                }

                // TaskWait may wrap the failure in an AggregateException, so GetBaseException
                // unwraps it to the innermost UploadException.
                var upload = Assert.IsType<UploadException>(ex is AggregateException ? ex.GetBaseException() : ex);
                Assert.Equal(HttpErrorCode.Http_Unauthorized, upload.ErrorCode);
                Assert.Equal("Invalid API key", upload.Message);
                // Exactly one logon prompt is expected after the refusal, and the rejected key
                // must be cleared.
                Assert.Equal(1, logon.Asked);
                Assert.True(string.IsNullOrEmpty(MigrationUtils.Instance.CurrentSettings.ResolvedApiKey));
            }
            finally
            {
                ClassFactory.Instance.Reregister(original);
            }
        }
    }
}
