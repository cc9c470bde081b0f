/*
 * Drives the desktop agent end to end on a dedicated UI thread. AgentFixture writes the agent's
 * policies to the current user's registry, starts an in-process server, runs the bootstrapper,
 * signs in and shows the main window. AgentWindowTests then acts on that window and on the agent's
 * WCF service as the shell, the add-in and a user would. Tests find controls and dialogs by name
 * or type, post clicks to the UI thread, and poll until rows, forms or server log lines appear,
 * checking results through the server's API. All tests share the one fixture, its window and its
 * server, so each test makes uniquely named files and closes the dialogs it opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelveNor.Localization;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;
using SelveNor.Uploads;
using SelveNor.Wcf;
using SelveNor.Windows.Tests;
using Xunit;

namespace SelveNor.WinForms.Tests
{
    /// <summary>
    /// The agent (007) joined as Program.Main joins it, on the tests' UI thread: the start-up helper with the upload
    /// queue and its WCF service on a loopback HTTP endpoint (policies as the README sets them, and the Resend button
    /// and the server's check of recipients asked for), the main window, signed in to a server stand-in of its own that holds a share "Team" for the sync.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        /// <summary>
        /// Registry key under the current user where the agent reads its policies; Dispose deletes
        /// each value in Policies from it.
        /// </summary>
        private const string PolicyKey = @"Software\SelveNor\SFT";
        /// <summary>
        /// The constructor sets values by index into this array, so the order of names matters.
        /// </summary>
        private static readonly string[] Policies = { "DataFolder", "UploadChunksKB", "SelveNorAgentV3EndpointNetPipeUploaderService", "SelveNorAgentV3EndpointHttpUploaderService", "OverrideVisibilityResend", "ValidateRecipients", "OverrideVisibilityAttachFile", "LastSelectedFileFolder" };
        /// <summary>
        /// Program's private static instance field: it points at this fixture's helper while the
        /// fixture lives and is reset to null in Dispose.
        /// </summary>
        private static readonly FieldInfo CurrentInstance = typeof(Program).GetField("currentProgramInstance", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly ServerStandIn server;
        /// <summary>
        /// Filled by the server's callback, possibly on another thread, so every access takes the
        /// lock.
        /// </summary>
        private readonly List<string> serverLog = new List<string>();

        public AgentFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "selvenor-agent-window-" + Guid.NewGuid().ToString("N"));
            // The Team share's folder and its one file exist before the server starts; the sync
            // test expects readme.txt's text in the synced folder.
            Directory.CreateDirectory(Path.Combine(Folder, "server", "shares", "Team"));
            File.WriteAllText(Path.Combine(Folder, "server", "shares", "Team", "readme.txt"), "from the share");
            server = new ServerStandIn(Path.Combine(Folder, "server"), line =>
            {
                lock (serverLog)
                    serverLog.Add(line);
            });
            BaseUrl = server.BaseUrl;

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                key.SetValue(Policies[0], Folder);
                // one-KB chunks keep an upload going long enough to cancel it
                key.SetValue(Policies[1], 1);
                key.SetValue(Policies[2], "");
                // The HTTP endpoint gets a port that is free at this moment. The doubled braces
                // put a literal {serviceId} into the URL template.
                key.SetValue(Policies[3], $"http://127.0.0.1:{ServerStandIn.FreePort()}/SelveNor/{{serviceId}}");
                // Switches on the Resend button and the server's recipient check, which later
                // tests use through cmdResendFiles and ValidateRecipients.
                key.SetValue(Policies[4], 1);
                key.SetValue(Policies[5], 1);
                key.SetValue(Policies[6], 1);
                // the open dialog starts in the folder last browsed (kept here), not in an earlier test's, which may be gone
                key.SetValue(Policies[7], Folder);
            }
            // the names of the policies are read once a process; other fixtures of this process set fewer
            ((IDictionary)typeof(SharedSettingsRegistryValueProvider).GetField("cachedData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

            // a localization factory of its own: the bootstrapper adds loaders bound to this class factory
            LocalizationFactory.Instance = null;
            // Runs only after the registry values are written and the cache cleared, so that the
            // bootstrapper reads these policies.
            Helper = WindowsAgentStartupHelper.RunBootstrapper();
            CurrentInstance.SetValue(null, Helper);
            // Signs in with the settings and class factory the bootstrapper set up, and blocks
            // until that is done before the background initialization.
            Utils.TaskWait(server.SignInAsync(MigrationUtils.Instance.CurrentSettings, ClassFactory.Instance));
            Helper.InitializeOnBackgroundThread();
            UiThread.Start();
            // The window is built, registered and shown inside Invoke, because WinForms controls
            // belong to the thread that creates them; Invoke hands the form back.
            MainForm = UiThread.Invoke(() =>
            {
                var form = new frmViewOperations();
                Helper.MainForm = form;
                form.InitializeHandle();
                UiHelperWinFormBase.Register();
                form.Show();
                return form;
            });
        }

        public string Folder { get; }

        public string BaseUrl { get; }

        internal WindowsAgentStartupHelper Helper { get; }

        public frmViewOperations MainForm { get; }

        /// <summary>The requests the server answered so far ("POST /path -> 200").</summary>
        public string[] ServerLog
        {
            get { lock (serverLog) return serverLog.ToArray(); }
        }

        /// <summary>
        /// An eight-character random prefix keeps repeated names from colliding. The content comes
        /// from Random seeded with the length, so files of equal length hold equal bytes, e.g. two
        /// 3000-byte files match.
        /// </summary>
        public string CreateFile(string name, int length)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name);
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>A call to the agent's service over WCF, as the add-in and later starts of the agent make it.</summary>
        public T Call<T>(Func<IUploaderService, T> call)
        {
            // ExecuteAction takes an action, so the result is caught in a local; the WcfHelper,
            // with its connection, is disposed after each call.
            T result = default(T);
            using (var wcf = ClassFactory.Instance.CreatePolicy<WcfHelper>())
            {
                wcf.UploaderFactory = ClassFactory.Instance.CreatePolicy<ConnectUploaderServiceFactory>();
                wcf.ExecuteAction(s => result = call(s));
            }
            return result;
        }

        /// <summary>
        /// The same call path, with the service cast to IUploaderServiceUI for the dialog methods.
        /// </summary>
        public T CallUi<T>(Func<IUploaderServiceUI, T> call) => Call(s => call((IUploaderServiceUI)s));

        /// <summary>A GET of the server's API with the agent's key.</summary>
        public JObject Get(string path)
        {
            using (var client = new WebClient())
            {
                // Basic authentication with the agent's resolved API key as user name and "x" as
                // password.
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(MigrationUtils.Instance.CurrentSettings.ResolvedApiKey + ":x"));
                return JObject.Parse(client.DownloadString(BaseUrl + path));
            }
        }

        /// <summary>The server's assembled upload of the file's name, if any.</summary>
        public JToken Uploaded(string path)
        {
            // Matches on file name alone, which the random prefixes from CreateFile keep unique.
            // The result is null when nothing matches.
            return Get("attachments/unattached")["attachments"].FirstOrDefault(a => (string)a["filename"] == Path.GetFileName(path));
        }

        public void Dispose()
        {
            // disposed, not closed: closing the main window ends the message loop, which the other tests of this process share
            UiThread.Invoke(() =>
            {
                // Visible forms a failed test left open are disposed too, still on the UI thread.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray())
                    form.Dispose();
                MainForm.Dispose();
                return true;
            });
            // The program instance is cleared and the helper disposed before the class factory
            // shuts down and the server stops.
            CurrentInstance.SetValue(null, null);
            Helper.Dispose();
            ClassFactory.Shutdown();
            server.Dispose();
            // The policies are removed from the registry, so later fixtures of the process start
            // from their own values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PolicyKey))
            {
                foreach (string name in Policies)
                    key.DeleteValue(name, false);
            }
            // A file still in use leaves the folder behind rather than failing the run.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    public class AgentWindowTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture fixture;

        public AgentWindowTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Waits on this thread until the condition holds (30 s at most).</summary>
        private static void Poll(Func<bool> condition, string what)
        {
            // 300 tries 100 ms apart make the 30 s limit. The assert calls the condition once
            // more, so one that turns true at the last moment still passes.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// <summary>A private field of the object's class or of one it derives from.</summary>
        private static T Field<T>(object owner, string name)
        {
            // Climbs the base types, because GetField with NonPublic and Instance does not find
            // private fields declared on a base class.
            var type = owner.GetType();
            while (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) == null)
                type = type.BaseType;
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>A drop of files on the main window, as the shell gives it.</summary>
        private void Drop(params string[] files)
        {
            // OnDragDrop is protected on Control, so it is called by reflection on the UI thread
            // with a FileDrop data object, as a drag from the shell delivers it.
            UiThread.Invoke(() =>
            {
                var data = new DataObject(DataFormats.FileDrop, files);
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(fixture.MainForm, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                return true;
            });
        }

        /// <summary>The progress rows of the main window.</summary>
        private ViewOperationElement[] RowsOnUi() =>
            fixture.MainForm.Controls.Find("pnlContent", true).Single().Controls.OfType<ViewOperationElement>().ToArray();

        private ViewOperationElement WaitForRow(Func<FileItem, bool> condition, string what)
        {
            ViewOperationElement row = null;
            // Polls on the UI thread for the first row whose file item passes the condition; the
            // lambda stores it in row for the caller.
            UiThread.WaitFor(() => (row = RowsOnUi().FirstOrDefault(r => condition((FileItem)r.BatchElement.FileItem))) != null, what);
            return row;
        }

        private ViewOperationElement WaitForRow(string path, UploadingState state) =>
            WaitForRow(f => f.FullFileName == path && f.State == state, Path.GetFileName(path) + " to be " + state);

        /// <summary>A click whose handler opens a modal dialog: posted, so that the UI thread goes on.</summary>
        private void ClickLater(Func<object> find)
        {
            // BeginInvoke only posts the click, so Invoke returns at once and the test thread can
            // wait for the modal dialog while the UI thread runs it.
            UiThread.Invoke(() => fixture.MainForm.BeginInvoke(new Action(() =>
            {
                // The lookup runs on the UI thread when the posted action runs. Buttons and menu
                // items have separate PerformClick methods, so both casts are tried.
                var item = find();
                (item as Button)?.PerformClick();
                (item as ToolStripItem)?.PerformClick();
            })));
        }

        private static Form WaitForForm(Func<Form, bool> match, string what)
        {
            Form form = null;
            // Only visible forms count; hidden forms still listed in OpenForms are skipped.
            UiThread.WaitFor(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))) != null, what);
            return form;
        }

        /// <summary>The send form that the queue opens once the file is uploaded: sends to the recipient, or (null) is canceled.</summary>
        private static void SendForm(string path, string recipient)
        {
            // Picked by its file list holding this file's name, so a send form for another upload
            // is not taken.
            var form = WaitForForm(f => f is frmSendMessage && UiThread.Find<ListBox>(f, "lstFiles").Items.Contains(Path.GetFileName(path)), "the send form");
            UiThread.Invoke(() =>
            {
                UiThread.Find<TextBox>(form, "txtTo").Text = recipient;
                // A null recipient clicks Cancel; otherwise the To box is filled and Send is
                // clicked.
                UiThread.Find<Button>(form, recipient == null ? "btnCancel" : "btnSend").PerformClick();
                return true;
            });
            UiThread.WaitFor(() => !form.Visible, "the send form to close");
        }

        private static string Sha1(string path)
        {
            // Lower-case hex of the SHA-1, compared without regard to case against the server's
            // checksum.
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void OneDroppedFileIsUploadedAndSeveralOpenTheDropDialogThatLeavesBlockedOnesOut()
        {
            // A single dropped file uploads at once, with no configure dialog.
            string single = fixture.CreateFile("one.txt", 3000);
            Drop(single);
            WaitForRow(single, UploadingState.FinishedSuccessfully);
            Assert.Equal(Sha1(single), (string)fixture.Uploaded(single)["checksum"], ignoreCase: true);
            // The send form that opens after the upload is canceled here, so it is not left open
            // when the next waits look at the open forms.
            SendForm(single, null);

            string text = fixture.CreateFile("two.txt", 2000), program = fixture.CreateFile("three.exe", 1000), pdf = fixture.CreateFile("four.pdf", 1500);
            // Three files, one with a blocked .exe extension, open the configure dialog instead.
            Drop(text, program, pdf);
            var dialog = UiThread.OpenForm<frmConfigureDrop>();
            var list = UiThread.Invoke(() => UiThread.Find<ListView>(dialog, "listView"));
            UiThread.WaitFor(() => list.Items.Count == 3, "the dropped files to be listed");
            UiThread.Invoke(() =>
            {
                // the blocked extension is in the group that is not uploaded, unticked
                var blocked = list.Items.Cast<ListViewItem>().Single(i => i.Group.Name == "lgDisabled");
                // Item names are the upper-cased full paths.
                Assert.Equal(program.ToUpperInvariant(), blocked.Name);
                Assert.False(blocked.Checked);
                Assert.True(list.Items.Cast<ListViewItem>().Where(i => i != blocked).All(i => i.Checked && i.Group.Name == "lgUpload"));
                UiThread.Find<Button>(dialog, "btnOK").PerformClick();
                return true;
            });

            foreach (string path in new[] { text, pdf })
                WaitForRow(path, UploadingState.FinishedSuccessfully);
            // each row in a place of its own, also after rows were put in front of earlier ones
            var tops = UiThread.Invoke(() => RowsOnUi().Select(r => r.Top).ToArray());
            // Distinct Top values mean that no two rows sit in the same place.
            Assert.Equal(tops.Length, tops.Distinct().Count());
            // The .exe never gets a row and never reaches the server.
            Assert.DoesNotContain(UiThread.Invoke(RowsOnUi), r => ((FileItem)r.BatchElement.FileItem).FullFileName == program);
            Assert.Null(fixture.Uploaded(program));
            SendForm(text, null);
        }

        [Fact]
        public void SecureAttachUploadsTheFileChosenInTheOpenDialog()
        {
            string path = fixture.CreateFile("chosen.docx", 2200);
            ClickLater(() => fixture.MainForm.Controls.Find("cmdSecureAttach", true).Single());
            // The open dialog's form is a type nested in CommonDialog, so it is recognized by its
            // declaring type.
            var form = WaitForForm(f => f.GetType().DeclaringType == typeof(CommonDialog), "the open dialog");
            UiThread.Invoke(() =>
            {
                // Mono's dialog form and the file dialog that owns it: the name typed in, then Open
                var dialog = Field<FileDialog>(form, "owner");
                // The quoted bare name resolves in the fixture folder, where the dialog starts
                // because of the LastSelectedFileFolder policy.
                Field<ComboBox>(dialog, "fileNameComboBox").Text = "\"" + Path.GetFileName(path) + "\"";
                Field<Button>(dialog, "openSaveButton").PerformClick();
                return true;
            });
            WaitForRow(path, UploadingState.FinishedSuccessfully);
            Assert.Equal(Sha1(path), (string)fixture.Uploaded(path)["checksum"], ignoreCase: true);
            SendForm(path, null);
        }

        [Fact]
        public void TrayMenuShowsTheWindowAndConfigureOpensTheOptions()
        {
            UiThread.Invoke(() => { fixture.MainForm.Hide(); return true; });
            // The tray menu's tsShow item has to make the hidden window visible again.
            UiThread.Invoke(() => { Field<ToolStripMenuItem>(fixture.MainForm, "tsShow").PerformClick(); return true; });
            Assert.True(UiThread.Invoke(() => fixture.MainForm.Visible));

            // Configure opens the options modally, hence the posted click.
            ClickLater(() => Field<ToolStripMenuItem>(fixture.MainForm, "tsConfigure"));
            var options = UiThread.OpenForm<frmOptions>();
            UiThread.Invoke(() => { options.Close(); return true; });
            UiThread.WaitFor(() => !options.Visible, "the options to close");
        }

        [Fact]
        public void ResendListsTheEarlierUploadsAndSendsTheChosenOne()
        {
            string earlier = fixture.CreateFile("earlier.pdf", 2500);
            // Uploads through the service with NeverShow, so no send form opens afterwards.
            fixture.Call(s => s.UploadAttachments(new SessionInfo { SessionId = Guid.NewGuid(), ShowDialog = DialogAfterUpload.NeverShow },
                new[] { new FileSourceInfo(earlier) }, null));
            WaitForRow(earlier, UploadingState.FinishedSuccessfully);
            string attachmentId = (string)fixture.Uploaded(earlier)["id"];

            var button = UiThread.Invoke(() => fixture.MainForm.Controls.Find("cmdResendFiles", true).Single());
            // Visible because of the OverrideVisibilityResend policy the fixture set.
            Assert.True(UiThread.Invoke(() => button.Visible));
            ClickLater(() => button);
            var resend = UiThread.OpenForm<ShowExistingFilesForm>();
            var list = UiThread.Invoke(() => UiThread.Find<ListView>(resend, "lvFiles"));
            // The list fills from the server in the background, so the test waits for the earlier
            // file's name.
            UiThread.WaitFor(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == Path.GetFileName(earlier)), "the earlier uploads from the server");
            UiThread.Invoke(() =>
            {
                list.Items.Cast<ListViewItem>().Single(i => i.Text == Path.GetFileName(earlier)).Checked = true;
                UiThread.Find<Button>(resend, "btnOk").PerformClick();
                return true;
            });

            // This send form gets a recipient, so a message actually goes out.
            SendForm(earlier, "someone@example.com");
            // The resent row is found by its resend flag and the server's attachment id rather
            // than by path.
            var row = WaitForRow(f => f.IsResending && f.AttachmentId == attachmentId, "the resent file");
            var sessionId = row.BatchElement.SessionId;
            UploadStatusSession status = default;
            // Polls until the session reports BatchSent. The message must then hold exactly the
            // earlier attachment, and its footnote must name the file.
            Poll(() => (status = fixture.Call(s => s.QuerySessionStatus(new[] { sessionId })).Single()).Status == UploadStatusSessionStatus.BatchSent, "the message");
            Assert.Equal(attachmentId, Assert.Single(status.Files).AttachmentId);
            Assert.Contains(Path.GetFileName(earlier), status.Footnote.Value.Plaintext);
        }

        /// <summary>The row's delete button, answered OK; waits for the row to go.</summary>
        private void DeleteRow(ViewOperationElement row)
        {
            ClickLater(() => UiThread.Find<Button>(row, "cmdDel"));
            // The confirmation is found by its resource title; setting DialogResult on the modal
            // form closes it with OK.
            var question = WaitForForm(f => f.Text == AgentUtils.GetResourceString("ConfirmRemoveFile"), "the question");
            UiThread.Invoke(() => question.DialogResult = DialogResult.OK);
            UiThread.WaitFor(() => RowsOnUi().All(r => r != row), "the row to go");
        }

        [Fact]
        public void DeletingTheRowOfAnUploadingFileStopsItsUploadAndOfALinkedFileKeepsItsLink()
        {
            // a finished upload whose file link was given out (files of a second start) stays on the server
            string linked = fixture.CreateFile("linked.txt", 1800);
            // Makes a file-link session; the URL from FileLinkTests.CreateLink must still serve
            // the file's bytes after its row is deleted.
            fixture.Call(s => s.CreateFileLinkSession(new[] { new FileSourceInfo(linked) }, null));
            string url = FileLinkTests.CreateLink();
            DeleteRow(WaitForRow(linked, UploadingState.FinishedSuccessfully));
            using (var client = new WebClient())
                Assert.Equal(File.ReadAllBytes(linked), client.DownloadData(url));

            // 400 KB in the 1 KB chunks set by UploadChunksKB means about 400 chunk requests, time
            // enough to delete the row mid-upload.
            string path = fixture.CreateFile("large.bin", 400 * 1024);
            Drop(path);
            // BytesUploaded above 0 proves at least one chunk went out before the delete.
            var row = WaitForRow(f => f.FullFileName == path && f.State == UploadingState.Busy && f.BytesUploaded > 0, "the upload to start");
            DeleteRow(row);
            Assert.Equal(UploadingState.FinishedInError, ((FileItem)row.BatchElement.FileItem).State);
            // Counts this file's upload requests in the server log.
            Func<int> chunksSent = () => fixture.ServerLog.Count(l => l.Contains("upload?filename=" + Path.GetFileName(path)));
            int sent;
            // Recounts a second apart until the count stays the same, so chunks still in flight
            // when the row went are included.
            do
            {
                sent = chunksSent();
                Thread.Sleep(1000);
            } while (chunksSent() != sent);
            // Between 1 and 399 chunks: the upload began and stopped before its roughly 400 chunks
            // were sent.
            Assert.InRange(sent, 1, 399);
            Assert.Null(fixture.Uploaded(path));
        }

        [Fact]
        public void ConfigureSyncSavesTheChosenShareAndStartsItsSync()
        {
            string folder = Path.Combine(fixture.Folder, "synced");
            // The share id is read from the server's share list by the name the fixture created.
            string shareId = (string)fixture.Get("shares")["shares"].Single(s => (string)s["name"] == "Team")["id"];
            // the sync program as the agent's folder finds it (CliPath is relative to the agent's folder, not this one)
            SelveNor.Properties.Settings.Default["CliPath"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../005_SelveNor/SelveNor.RemoteDisk.Sync/bin/Debug/SelveNor.RemoteDisk.Sync.dll"));

            ClickLater(() => Field<ToolStripMenuItem>(fixture.MainForm, "tsConfigureSync"));
            var dialog = UiThread.OpenForm<frmConfigureSync>();
            UiThread.Invoke(() =>
            {
                Field<TextBox>(dialog, "txtShareId").Text = shareId;
                Field<TextBox>(dialog, "txtFolder").Text = folder;
                // Download mode, so the share's readme.txt is expected in the chosen folder.
                Field<ComboBox>(dialog, "cboMode").SelectedItem = "Download";
                Field<Button>(dialog, "btnOK").PerformClick();
                return true;
            });

            string synced = Path.Combine(folder, "readme.txt");
            // The download finishes in the background, so the test polls for the file with the
            // share's text.
            Poll(() => File.Exists(synced) && File.ReadAllText(synced) == "from the share", "the share's file in the folder");
            // A new SettingsProviderFile reads the settings back, so the check covers what was
            // saved.
            var stored = new SettingsProviderFile(CoreLogic.Instance.SettingsProviderWorker, ClassFactory.Instance).CurrentSettings;
            Assert.Equal(new[] { shareId, folder, "Download" }, new[] { stored.SyncShare, stored.SyncTarget, stored.SyncMode });
        }

        [Fact]
        public void ServiceUploadsTrimsCancelsValidatesSendsAndMakesFileRequests()
        {
            string kept = fixture.CreateFile("kept.txt", 1200), trimmed = fixture.CreateFile("trimmed.txt", 900), canceled = fixture.CreateFile("canceled.txt", 800);
            var sessionId = Guid.NewGuid();
            // The returned ids follow the order of Files: ids[0] is kept.txt.
            Guid[] ids = fixture.Call(s => s.Upload(new UploadSessionInfo
            {
                SessionInfo = new SessionInfo { SessionId = sessionId, ShowDialog = DialogAfterUpload.NeverShow },
                Files = new[] { new FileSourceInfo(kept), new FileSourceInfo(trimmed) }
            }));
            // Polls the service until every file of the session has finished uploading.
            Poll(() => fixture.Call(s => s.QuerySessionStatus(new[] { sessionId })).Single().Files.All(f => f.State == UploadingState.FinishedSuccessfully), "the uploads");

            // the add-in drops an attachment the mail no longer has, and cancels one it uploaded (which stays on the server)
            fixture.Call(s => { s.TrimSessionAttachments(sessionId, new[] { ids[0] }); return true; });
            var other = Guid.NewGuid();
            Guid[] canceledIds = fixture.Call(s => s.UploadAttachments(new SessionInfo { SessionId = other, ShowDialog = DialogAfterUpload.NeverShow }, new[] { new FileSourceInfo(canceled) }, null));
            // The upload must finish before the cancel; Uploaded(canceled) then shows the server
            // copy remains.
            Poll(() => fixture.Call(s => s.QuerySessionStatus(new[] { other })).Single().Files.Single().State == UploadingState.FinishedSuccessfully, "the upload to cancel");
            fixture.Call(s => { s.CancelUpload(canceledIds); return true; });
            // After CancelUpload the session holds no files; Files may be null, hence the empty
            // array.
            Assert.Empty(fixture.Call(s => s.QuerySessionStatus(new[] { other })).Single().Files ?? new UploadStatusFile[0]);
            fixture.Call(s => { s.CancelSessions(new[] { other }); return true; });
            // After CancelSessions the status query returns nothing for that session.
            Assert.Empty(fixture.Call(s => s.QuerySessionStatus(new[] { other })));
            Assert.NotNull(fixture.Uploaded(canceled));

            // the server's verdict on the addresses: the malformed one comes back
            Assert.Contains("not an address", Assert.Single(fixture.Call(s => s.ValidateRecipients(new[] { "bob@example.com", "not an address" }))));
            var message = new SendMessageInfo { RecipientsTo = new[] { "bob@example.com" }, Subject = "kept", HtmlBody = "<p>x</p>" };
            // Sends from the first session, which after the trim holds only the kept file.
            Assert.True(fixture.Call(s => s.SendMessageAndWait(sessionId, null, null, message, new UploadOptions(), true)));
            var status = fixture.Call(s => s.QuerySessionStatus(new[] { sessionId })).Single();
            Assert.Equal(UploadStatusSessionStatus.BatchSent, status.Status);
            // Trimming to ids[0] left just the kept file, so the message carries that one element.
            Assert.Equal(ids[0], Assert.Single(status.Files).ElementId);

            // The returned URL serves a page that shows the request's message text.
            string url = fixture.Call(s => s.CreateFileRequest(new FileRequestParameters { Recipient = "bob@example.com", Subject = "please", Message = "send it" }, null));
            using (var client = new WebClient())
                Assert.Contains("send it", client.DownloadString(url));
        }

        [Fact]
        public void OpenOfAPlaceholderForAProgramWarnsInsteadOfStartingIt()
        {
            // a program that leaves a mark when it starts, and its placeholder
            string mark = Path.Combine(fixture.Folder, "started.txt");
            string program = Path.Combine(fixture.Folder, "tool.exe");
            // Compiles a tiny executable that writes the mark file when run; the test passes only
            // if that file never appears.
            Assert.False(new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = program },
                "class P { static void Main() { System.IO.File.WriteAllText(@\"" + mark + "\", \"started\"); } }").Errors.HasErrors);
            string placeholder = program + ".selvenor";
            // The placeholder is JSON naming the program as SourcePath, with its backslashes
            // escaped.
            File.WriteAllText(placeholder, "{\"SourcePath\":\"" + program.Replace("\\", "\\\\") + "\"}");

            // PATHEXT as Windows sets it; the open is queued as the agent's /open queues it
            Environment.SetEnvironmentVariable("PATHEXT", ".COM;.EXE;.BAT;.CMD");
            try
            {
                // ExecuteOpen runs off this thread, so the test can find and dismiss the warning
                // meanwhile.
                ThreadPool.QueueUserWorkItem(_ => new SelveNor.Windows.SelveNorFileExtensionHandler().ExecuteOpen(placeholder));
                var warning = WaitForForm(f => f.GetType().Name == "MessageBoxForm", "the warning");
                // Single asserts the warning has exactly one button.
                UiThread.Invoke(() => { warning.Controls.OfType<Button>().Single().PerformClick(); return true; });
                UiThread.WaitFor(() => !warning.Visible, "the warning to close");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATHEXT", null);
            }
            // No mark file means the program never ran.
            Assert.False(File.Exists(mark));
        }

        [Fact]
        public void SendSettingsKeepALimitNotInWholeMegabytesOnAnUnchangedOk()
        {
            // 3000 KB is about 2.93 MB, not a whole number of megabytes.
            var settings = new SharedSettings { AutoUploadWhenSendEmail = AutoUploadWhenSendEmail.AllowUpload, AutoUploadWhenSendThresholdAutoSendKb = 3000 };

            // the send settings show 3000 KB as 2 MB; OK without an edit
            UiThread.Invoke(() =>
            {
                using (var form = new frmAskUploadAttachmentsSettings())
                {
                    form.Init(settings);
                    form.Show();
                    // OK is clicked with nothing edited.
                    UiThread.Find<Button>(form, "btnOk").PerformClick();
                }
                return true;
            });

            // Must stay 3000; a round trip through the 2 MB shown would store 2048.
            Assert.Equal(3000, settings.AutoUploadWhenSendThresholdAutoSendKb);
        }

        [Fact]
        public void ServiceDialogsOpenTheirFormsAndTheNotificationItsBalloon()
        {
            var request = new ManageAttachmentsRequest { UnsecuredAttachments = new[] { new AttachmentSourceInfo { FileName = "a.docx" } } };
            var mainWindow = new NativeWindowInfo { Handle = UiThread.Invoke(() => fixture.MainForm.Handle.ToInt64()) };
            var preferences = new CustomizeDialogRequest { Data = new CustomizeDialogData { DownloadCount = 2, ExpiresInDays = 3 } };
            // Each entry pairs a service call with the test that recognizes the form it opens.
            var dialogs = new (Action<IUploaderServiceUI> call, Func<Form, bool> isForm)[]
            {
                (s => s.DisplayConfigDialog(null, DisplayConfigRequest.Synchronous), f => f is frmOptions),
                (s => s.DisplayOpenFileDialog(new OpenFileDialogRequest()), f => f.GetType().DeclaringType == typeof(CommonDialog)),
                (s => s.DisplaySelectFilesResend(new SelectFilesResendRequest { CurrentAttachments = new string[0] }), f => f is ShowExistingFilesForm),
                (s => s.DisplayManageAttachments(request), f => f is frmAskUploadAttachments),
                (s => s.DisplayCustomizePreferences(preferences), f => f is frmCustomPreferences),
                // owned by the agent's window: Mono's Form.Show takes no owner that is not one of its own windows (also below)
                (s => s.DisplayInjectUrl(new InjectUrlRequest { Url = fixture.BaseUrl, Exception = new WcfErrorInfo { Message = "not pasted" }, ParentWindow = mainWindow }), f => f is frmShowUrl),
            };
            foreach (var dialog in dialogs)
            {
                // The entry's index names it in failure messages.
                string name = "dialog " + Array.IndexOf(dialogs, dialog);
                // The call does not return while its dialog is open, so it runs on a pool thread
                // and this thread looks for the form.
                var call = Task.Run(() => fixture.CallUi(s => { dialog.call(s); return true; }));
                Form form = null;
                // Also stops waiting when the call faults, so the Assert.Null below reports the
                // exception instead of a timeout.
                UiThread.WaitFor(() => call.IsFaulted || (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && dialog.isForm(f))) != null, name);
                Assert.Null(call.Exception);
                // Cancel and Close end the dialog; the call must then return within 30 s.
                UiThread.Invoke(() => { form.DialogResult = DialogResult.Cancel; form.Close(); return true; });
                Assert.True(call.Wait(TimeSpan.FromSeconds(30)), name + " did not close");
            }

            // the upload progress dialog (the main window's list in a window of its own), and the call that hides it
            fixture.CallUi(s => s.DisplayUploadProgressDialog(mainWindow, new UploadFilterOptions { AllowShowEmpty = true }));
            // Found as a window other than the main one that holds its own pnlContent panel.
            var progress = WaitForForm(f => f != fixture.MainForm && f.Controls.Find("pnlContent", true).Length > 0, "the progress dialog");
            // CloseAllDialogs has to hide the progress window.
            fixture.CallUi(s => { s.CloseAllDialogs(null); return true; });
            UiThread.WaitFor(() => !progress.Visible, "the progress dialog to hide");

            // An error notification with no owner, which must show in the tray icon's balloon.
            fixture.CallUi(s => { s.DisplayNotification(null, NotificationIcon.Error, "the server is gone"); return true; });
            var icon = Field<NotifyIcon>(fixture.MainForm, "notifyIcon");
            UiThread.WaitFor(() => icon.BalloonTipText == "the server is gone", "the balloon");
            // The error icon must reach the balloon as ToolTipIcon.Error.
            Assert.Equal(ToolTipIcon.Error, icon.BalloonTipIcon);
        }
    }
}
