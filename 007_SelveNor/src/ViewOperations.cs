/*
 * Shows the upload queue as a stack of rows under a toolbar of attach, attach-folder, resend, file
 * link and options buttons. Rows are refreshed by a BackgroundWorker that fetches pending items
 * off the UI thread. Its completion filters them through the options from SetOptions and hands
 * them to UpdateHandler, which reuses rows by element id, reorders them and removes rows whose
 * items are gone. Refreshes start from timer1 (every 250 ms, but at most once per second after the
 * last update), from timer2 (a short one-shot delay started by queue changes and new filter
 * options), and after a deletion. Queue and settings events are subscribed while the window handle
 * exists, and a settings save re-runs ApplyResources, which recomputes toolbar visibility in
 * UpdateSettings.
 */
using SelveNor.Services.UiServices;
using SelveNor.Settings;
using SelveNor.Uploads;
using SelveNor.Wcf;
using SelveNor.WinUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;

namespace SelveNor
{
    public partial class ViewOperations : UserControl, IUIOptions<UploadFilterOptions>
    {
        /// <summary>
        /// Remembers the caller's wish to hide the toolbar, because UpdateSettings sets the
        /// toolbar's visibility again on every run and must not show it against that wish.
        /// </summary>
        private bool hideTopContainer;
        /// <summary>
        /// Measures the time since the last UpdateSettings or UpdateWith so that UpdateIfVisible
        /// can throttle timer1. It is never started here, so Elapsed stays zero and timer1
        /// refreshes nothing until one of those two methods has restarted it once.
        /// </summary>
        private readonly Stopwatch updateStopwatch = new Stopwatch();

        public ViewOperations()
        {
            InitializeComponent();
            // FixDpi runs after InitializeComponent, so it sees the controls the designer created.
            this.FixDpi();
        }

        [DefaultValue(false)]
        public bool HideTopContainer
        {
            set
            {
                // Hides the toolbar at once; UpdateSettings later keeps it hidden through the
                // stored field.
                pnlTopContainer.Visible = !value;
                hideTopContainer = value;
            }
            get
            {
                return hideTopContainer;
            }
        }

        /// <summary>
        /// Re-applies captions and localized resources to the toolbar, the file selector and every
        /// row, and then recomputes visibility. It is also the handler for a settings save, so a
        /// changed setting reaches the toolbar through this path.
        /// </summary>
        public void ApplyResources()
        {
            using (var helper = AgentUtils.Localize(this))
            {
                var localization = helper.ControlLocalization;

                cmdFileLink.Text = ButtonCaptions.FileLinkCaption;
                cmdSecureAttach.Text = ButtonCaptions.SecureAttachCaption;
                cmdSecureAttachFolder.Text = ButtonCaptions.AttachFolderCaption;
                cmdResendFiles.Text = ButtonCaptions.ResendFilesCaption;

                localization.ApplyResources(chkZip, "chkZip");
                localization.ApplyResources(cmdConfigure, "cmdConfigure");
                localization.ApplyResources(cmdFileLink, "cmdFileLink");
                localization.ApplyResources(cmdSecureAttach, "cmdSecureAttach");
                localization.ApplyResources(cmdSecureAttachFolder, "cmdSecureAttachFolder");
                localization.ApplyResources(cmdResendFiles, "cmdResendFiles");

                fileSelector.ApplyResources();

                foreach (var current in AllElements)
                {
                    current.ApplyResources();
                }

                // Visibility is recomputed after the captions are set, because UpdateSettings
                // sizes the buttons from their current text.
                UpdateSettings();
            }

            Refresh();
        }

        /// <summary>
        /// True when at least one send command is available. Each can-flag already includes
        /// EnableSendMessages, so this is false whenever sending is disabled in the settings.
        /// </summary>
        private bool ShowSendUI
        {
            get
            {
                return canAttachFolder || canAttachSingle || canResendFiles;
            }
        }

        private bool canAttachSingle = false;
        private bool canAttachFolder = false;
        private bool canResendFiles = false;

        /// <summary>
        /// Decides from the current settings which toolbar commands are shown, then pushes the
        /// resulting send permission down to every row. Each visibility answer is nullable: a
        /// missing answer falls back to false for the send commands and to true for the file link
        /// and options commands.
        /// </summary>
        private void UpdateSettings()
        {
            var settings = MigrationUtils.Instance.CurrentSettings;
            var helper = new JaldeTroUiCommandVisibilityWorker(settings);

            const bool defaultValue = false;

            // The send commands default to hidden, but the file link command is shown when the
            // setting gives no answer.
            // Here and below, each agent command takes the visibility of the add-in command it matches.
            var showPublishCommands = helper.GetVisibility(SelveNor.Services.UiServices.JaldeTroUiCommand.FileLink) ?? true;

            cmdFileLink.Visible = showPublishCommands;
            
            const bool defaultValueEnableSend = true;
            // Kept as a local copy so it can be switched off below without touching the settings
            // object.
            bool aEnableSendMessages = settings.EnableSendMessages;

            canAttachSingle =
                aEnableSendMessages &&
                (helper.GetVisibility(SelveNor.Services.UiServices.JaldeTroUiCommand.AttachFile) ?? defaultValue);

            canAttachFolder =
                aEnableSendMessages &&
                (helper.GetVisibility(SelveNor.Services.UiServices.JaldeTroUiCommand.AttachFolder) ?? defaultValue);

            canResendFiles =
                aEnableSendMessages &&
                (helper.GetVisibility(SelveNor.Services.UiServices.JaldeTroUiCommand.Resend) ?? defaultValue);

            // Sending can be enabled in the settings while every send command is hidden. In that
            // case it is treated as disabled, so the zip checkbox is hidden and no row shows a
            // send button. From here on enableSendMessages always equals ShowSendUI, and that is
            // the value new rows get in UpdateHandler.
            if (aEnableSendMessages && !ShowSendUI)
            {
                aEnableSendMessages = false;
            }

            cmdSecureAttach.Visible = canAttachSingle;
            cmdSecureAttachFolder.Visible = canAttachFolder;
            cmdResendFiles.Visible = canResendFiles;

            var enableSendMessages = aEnableSendMessages;

            chkZip.Visible = enableSendMessages;

            cmdConfigure.Visible = helper.GetVisibility(SelveNor.Services.UiServices.JaldeTroUiCommand.Options) ?? defaultValueEnableSend;

            // The toolbar is shown only when it has a send or file link command to offer. The
            // buttons are resized only in that branch; a hidden toolbar keeps its old widths.
            if (enableSendMessages || showPublishCommands)
            {
                this.pnlTopContainer.Visible = !hideTopContainer;
                adjustWidth(cmdConfigure);
                adjustWidth(cmdFileLink);
                adjustWidth(cmdResendFiles);
                adjustWidth(cmdSecureAttach);
                adjustWidth(cmdSecureAttachFolder);
            }
            else
            {
                this.pnlTopContainer.Visible = false;
            }

            foreach (var current in AllElements)
            {
                // The setter is called only when the value changes, which avoids touching rows
                // that already agree.
                if (current.AllowSendButton != enableSendMessages)
                {
                    current.AllowSendButton = enableSendMessages;
                }
            }

            // Counts as an update, so timer1 waits at least another second before its next
            // refresh.
            updateStopwatch.Restart();
        }

        /// <summary>
        /// Sizes a button to fit its caption plus padding equal to twice the text height. For
        /// example, text measured at 80 × 15 gives a width of 80 + 30 = 110. Reading button.Handle
        /// creates the window handle if it does not exist yet.
        /// </summary>
        private static void adjustWidth(Button button)
        {
            using var g = Graphics.FromHwnd(button.Handle);
            var size = g.MeasureString(button.Text, button.Font);

            button.Width = (int)(size.Width + size.Height * 2);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Subscriptions are tied to the handle's lifetime and are undone in DestroyHandle, so a
        /// control whose handle is gone stops receiving queue and settings events.
        /// </summary>
        protected override void CreateHandle()
        {
            base.CreateHandle();

            Program.UploaderService.Logic.QueueStatusChanged += Logic_QueueStatusChanged;

            MigrationUtils.Instance.SettingsProvider.Saved += SettingsProvider_SettingsUpdated;
        }

        private void SettingsProvider_SettingsUpdated(object sender, EventArgs e)
        {
            // The settings event may come from another thread, so ApplyResources is marshalled
            // onto the UI thread.
            this.ExecuteOnUiThread(ApplyResources);
        }

        protected override void DestroyHandle()
        {
            base.DestroyHandle();

            Program.UploaderService.Logic.QueueStatusChanged -= Logic_QueueStatusChanged;

            MigrationUtils.Instance.SettingsProvider.Saved -= SettingsProvider_SettingsUpdated;
        }

        private void Logic_QueueStatusChanged(object sender, EventArgs e)
        {
            // Does not refresh directly: it starts the one-shot timer2, whose tick stops it and
            // starts the background refresh about 200 ms later.
            this.timer2.Start();
        }

        /// <summary>
        /// Enumerates the rows lazily from the content panel, skipping any other child controls.
        /// Callers that add or remove rows while enumerating must copy the results first, as
        /// updateWithInner does into its dictionary.
        /// </summary>
        private IEnumerable<ViewOperationElement> AllElements
        {
            get
            {
                foreach (Control control in PHandle.Controls)
                {
                    if (control is ViewOperationElement visual)
                    {
                        yield return visual;
                    }
                }
            }
        }

        private Control PHandle => pnlContent;

        /// <summary>
        /// Runs on the UI thread with the filtered items and restarts the throttle afterwards. The
        /// handler is disposed even if the update throws, so suspended layout is always resumed.
        /// </summary>
        public void UpdateWith(IEnumerable<BatchElement> items)
        {
            using (var handler = new UpdateHandler(this))
            {
                handler.UpdateWith(items);
            }

            updateStopwatch.Restart();
        }

        /// <summary>
        /// Performs one reconciliation of the rows with a new item list. Redraw and layout of the
        /// content panel are suspended lazily, only when a row is added or removed, and Dispose
        /// resumes them.
        /// </summary>
        private sealed class UpdateHandler : IDisposable
        {
            IDisposable suspendHandler = null;
            private readonly ViewOperations _parent;

            public void Dispose()
            {
                Utils.TraceVerbose("updatewith exit");
                if (suspendHandler != null)
                {
                    // Layout is resumed before the redraw handle is released, in the reverse order
                    // of the suspension in updateWithInner.
                    PHandle.ResumeLayout();
                    suspendHandler.Dispose();
                }
                Utils.TraceVerbose("updatewith cleared");
            }

            public UpdateHandler(ViewOperations parent)
            {
                _parent = parent;
            }

            private Control PHandle => _parent.PHandle;

            public void UpdateWith(IEnumerable<BatchElement> items)
            {
                Utils.ExecuteAndLogError(() =>
                {
                    updateWithInner(items);
                });
            }

            /// <summary>
            /// Builds the row list in three steps: index the current rows by element id, sort and
            /// prune the items, then walk the sorted items and reuse, create or move rows to match.
            /// Rows whose ids were not matched are removed at the end.
            /// </summary>
            private void updateWithInner(IEnumerable<BatchElement> items)
            {
                Utils.TraceVerbose("updatewith enter");

                var existing = new Dictionary<Guid, ViewOperationElement>();

                foreach (var current in _parent.AllElements)
                {
                    // Rows whose item is not a FileItem are left out of the map, so they are
                    // neither reused nor removed here.
                    if (current.BatchElement.FileItem is FileItem fileItem)
                    {
                        existing[fileItem.ElementId] = current;
                    }
                }

                var wantedY = 0;
                var childControls = PHandle.Controls;

                // Copies the items, so the input sequence (here a lazy filter) is enumerated once,
                // and the reordering below works on a private list.
                var sortedItems = new List<BatchElement>(items);

                var uploadingItemsLeftSpot = sortedItems.Count - 1;

                Utils.TraceVerbose($"sorteditems count:{sortedItems.Count:0}");

                // Walks backwards so that removing or moving the current item never shifts the
                // index of an item still to be visited.
                for (var i = sortedItems.Count - 1; i >= 0; i--)
                {
                    var batchElement = sortedItems[i];
                    // A direct cast: an item whose FileItem is not a FileItem throws here.
                    var fileItem = (FileItem)batchElement.FileItem;

                    switch (fileItem.State)
                    {
                        case UploadingState.UploadaedAndWaitingForResponse:
                        case UploadingState.UploadaedOkWithWarning:
                            {
                                if (fileItem.UploadFinished.HasValue)
                                {
                                    // Uploaded items drop out of the view one hour after they
                                    // finished, compared in local time. For example, an item
                                    // finished at 13:30 is removed when the list is rebuilt at
                                    // 14:45, but kept at 14:15.
                                    if (fileItem.UploadFinished.Value.ToLocalTime() < DateTime.Now.AddHours(-1))
                                    {
                                        sortedItems.RemoveAt(i);
                                    }
                                }
                            }
                            break;
                        case UploadingState.Uploading:
                            {
                                // Uploading items are moved to the end of the list: the item is
                                // appended first and then removed from index i. Appending first
                                // leaves index i unchanged, so the removal takes out the right
                                // copy.
                                if (i != uploadingItemsLeftSpot)
                                {
                                    if (uploadingItemsLeftSpot < sortedItems.Count - 1)
                                    {
                                        sortedItems.Insert(uploadingItemsLeftSpot, batchElement);
                                    }
                                    else
                                    {
                                        sortedItems.Add(batchElement);
                                    }
                                    sortedItems.RemoveAt(i);
                                }
                            }
                            break;
                    }
                }

                // Moves items that finished with a warning or are ready for upload forward, each
                // into the next priority spot. The spot advances only after a move.
                var priorityItemsLeftSpot = 0;
                for (var i = 0; i < sortedItems.Count - 1; i++)
                {
                    var current = sortedItems[i];
                    // State is FileItem's, as in the loop above.
                    if (((FileItem)current.FileItem).State == UploadingState.UploadaedOkWithWarning ||
                        current.BatchState == BatchState.ReadyForUpload)
                    {
                        if (i != priorityItemsLeftSpot)
                        {
                            // Removing before inserting is needed because the insert position is
                            // below i and would otherwise shift the item being moved.
                            sortedItems.RemoveAt(i);
                            sortedItems.Insert(priorityItemsLeftSpot, current);
                            priorityItemsLeftSpot++;
                        }
                    }
                }

                foreach (var item in sortedItems)
                {
                    var id = ((FileItem)item.FileItem)!.ElementId;

                    ViewOperationElement visual;
                    // An existing row is taken out of the map, so whatever is left in the map
                    // after this loop is exactly the set of rows with no item any more.
                    if (existing.ContainsKey(id))
                    {
                        visual = existing[id];
                        existing.Remove(id);
                    }
                    else
                    {
                        // Suspension starts on the first structural change only, so updates that
                        // merely move or refresh rows avoid it.
                        if (suspendHandler == null)
                        {
                            suspendHandler = PHandle.SuspendRedraw();
                            PHandle.SuspendLayout();
                        }

                        // Assigned before the try so that the catch can dispose a row that was
                        // created but failed to be wired or added, before the exception
                        // propagates.
                        visual = default;
                        try
                        {
                            visual = new ViewOperationElement
                            {
                                AllowSendButton = _parent.ShowSendUI,
                            };
                            visual.CommandRequested += c_CommandRequested;

                            Utils.TraceVerbose("before add");

                            // Rows span the control's width and stretch with it; the vertical slot
                            // is 32 pixels per position, so position 3 sits at y = 96.
                            visual.Width = _parent.Width;
                            visual.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                            visual.Location = new Point(0, 32 * wantedY);

                            childControls.Add(visual);
                        }
                        catch
                        {
                            visual?.Dispose();
                            throw;
                        }

                        Utils.TraceVerbose("after add");
                    }
                    // Tab order follows the display order.
                    visual.TabIndex = wantedY;

                    var childIndex = childControls.GetChildIndex(visual);

                    Utils.TraceVerbose($"childindex: {childIndex}");
                    // Child index and location are only touched when the row's position changed.
                    // This keeps the child order equal to the display order. The location is checked
                    // on its own, as a row put in front shifts the index of the rows after it to their
                    // new place while they still stand at the old one.
                    if (childIndex != wantedY)
                    {
                        Utils.TraceVerbose($"set childindex: {wantedY}");
                        childControls.SetChildIndex(visual, wantedY);
                    }
                    if (visual.Top != 32 * wantedY)
                    {
                        visual.Location = new Point(0, 32 * wantedY);
                    }

                    // Hands the row its current item, including for reused rows, so their content
                    // follows the latest queue data.
                    visual.BatchElement = (BatchElement)item;

                    wantedY++;
                }


                foreach (var visual in existing.Values)
                {
                    // Each leftover row is removed from the panel and disposed by the using block.
                    using (visual)
                    {
                        if (suspendHandler == null)
                        {
                            suspendHandler = PHandle.SuspendRedraw();
                            PHandle.SuspendLayout();
                        }

                        Utils.TraceVerbose("before remove");

                        childControls.Remove(visual);

                        visual.CommandRequested -= c_CommandRequested;
                    }
                }
            }

            /// <summary>
            /// Handles the buttons of every row this handler created.
            /// </summary>
            private void c_CommandRequested(object sender, CommandEventArgs e)
            {
                Utils.ExecuteAndLogError(() =>
                {
                    OnCommandRequestedInner(sender, e);
                });
            }

            private void OnCommandRequestedInner(object sender, CommandEventArgs e)
            {
                // A command can arrive after the view has been disposed; it is then ignored.
                if (_parent.IsDisposed)
                {
                    return;
                }

                var control = sender as ViewOperationElement;
                if (control == null)
                {
                    return;
                }

                var fileItem = control.BatchElement.FileItem as FileItem;
                if (fileItem == null)
                {
                    return;
                }

                switch (e.CommandKey)
                {
                    case CommandKey.Delete:
                        {
                            // Deletion asks for confirmation first. Only OK cancels the item, and
                            // the call waits until the cancel task has finished before the list is
                            // refreshed.
                            if (MessageBox.Show(_parent, Utils.Format(
                                    AgentUtils.GetResourceString("RemoveFileFromQueue"),
                                    fileItem.Alias), AgentUtils.GetResourceString("ConfirmRemoveFile"),
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                            {
                                UploadQueueLogic.Instance.UploaderWorker.ExecuteAsync(
                                    () => UploadQueueLogic.Instance.CancelItemsAsync(new[] { fileItem.ElementId }))
                                    .ExecuteTaskAndWait(control, false);

                                // Refreshes right away instead of waiting for timer1 and its
                                // one-second throttle.
                                _parent.UpdateData();
                            }
                        }
                        break;

                    case CommandKey.SendMail:
                        {
                            // The session is looked up by the row's session id; if none is found,
                            // nothing is shown.
                            var session = UploadQueueLogic.Instance.GetSession(control.BatchElement.SessionId, false);

                            if (session != null)
                            {
                                FormUtils.ShowForm(
                                    session.SessionInfo,
                                    session.ToArray(),
                                    true);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Refreshes only when the control is visible, sits on a form, and at least one second has
        /// passed since the last settings update or row update. For example, a tick 0.4 s after
        /// UpdateWith does nothing, and the next tick after the second is up starts the worker.
        /// </summary>
        private void UpdateIfVisible()
        {
            Utils.ExecuteAndLogError(() =>
            {
                if (Visible && FindForm() != null &&
                    updateStopwatch.Elapsed >= TimeSpan.FromSeconds(1))
                {
                    UpdateData();
                }
            });
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            UpdateIfVisible();
        }

        /// <summary>
        /// Becoming visible triggers an immediate refresh attempt under the same throttle.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            UpdateIfVisible();
        }

        /// <summary>
        /// Only one background fetch runs at a time; a request made while the worker is busy is
        /// dropped, not queued.
        /// </summary>
        private void UpdateData()
        {
            if (!bgUpdateWorker.IsBusy)
            {
                bgUpdateWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Null options match every item, so an unset filter shows the whole queue.
        /// </summary>
        private static bool IsMatch(BatchElement batchElement, UploadFilterOptions options)
        {
            return options is null || batchElement.IsMatch(options);
        }

        private IEnumerable<BatchElement> ApplyFilter(IEnumerable<BatchElement> source)
        {
            foreach (var item in source)
            {
                if (IsMatch(item, _filterOptions))
                {
                    yield return item;
                }
            }
        }

        private UploadFilterOptions _filterOptions;

        /// <summary>
        /// Takes effect after timer2's delay, through a new fetch rather than by re-filtering the
        /// rows already shown.
        /// </summary>
        public void SetOptions(UploadFilterOptions options)
        {
            _filterOptions = options;
            timer2.Start();
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            Utils.ExecuteAndLogError(ProcessTimer2Tick);
        }

        private void ProcessTimer2Tick()
        {
            // Stopping first makes timer2 fire once per start, like a short delay.
            timer2.Stop();
            UpdateData();
        }

        private void ViewQueue_DragOver(object sender, DragEventArgs e)
        {
        }

        private void ViewQueue_DragEnter(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Builds a new send session for each attach or resend. The keep-visible setting becomes
        /// milliseconds; for example, 5 minutes gives AutoRemoveInMs 300000.
        /// </summary>
        public SessionInfo CreateSessionInfo()
        {
            return new SessionInfo
            {
                SessionId = Guid.NewGuid(),
                ZipFiles = chkZip.Checked,
                AutoRemoveInMs = (int)MigrationUtils.Instance.CurrentSettings.AgentKeepSelectedFilesVisibleAfter.TotalMilliseconds,
            };
        }

        private void DoSelectFiles(bool isFolder)
        {
            // FileSelector.SelectFiles also takes whether the dialog substitutes the host's own; the agent's
            // buttons open the secure dialog (here and in DoCreateFileLink).
            var files = fileSelector.SelectFiles(isFolder, this, false).ToArray();
            // Cancelling the dialog or choosing nothing starts no upload and creates no session.
            if (files.Length > 0)
            {
                frmViewOperations.UploadAttachments(files, CreateSessionInfo());
            }
        }

        protected override Point ScrollToControl(Control activeControl)
        {
            // Returning the current location prevents the panel from
            // scrolling to the active control when the panel loses and regains focus
            return this.DisplayRectangle.Location;
        }

        /// <summary>
        /// Creates one file-link session for each selected file, all at the same screen point. When
        /// file links are not allowed by the settings, no dialog opens.
        /// </summary>
        private void DoCreateFileLink(Point targetPoint)
        {
            FormUtils.ExecuteAndShowError(() =>
            {
                if (MigrationUtils.Instance.CurrentSettings.CanUseFileLinks)
                {
                    foreach (var file in fileSelector.SelectFiles(false, this, false))
                    {
                        Program.UploaderService.CreateFileLinkSession(new[] { new FileSourceInfo(file) }, targetPoint);
                    }
                }
            }, this);
        }

        private void cmdSecureAttach_Click(object sender, EventArgs e)
        {
            DoSelectFiles(false);
        }

        private void cmdSecureAttachFolder_Click(object sender, EventArgs e)
        {
            DoSelectFiles(true);
        }

        private void cmdResendFiles_Click(object sender, EventArgs e)
        {
            FormUtils.ExecuteAndShowError(ExecuteResend, this);
        }

        /// <summary>
        /// Resend needs settings with full connection info and keys checked at session level;
        /// otherwise nothing is shown. The selection is read after the modal dialog closes, and
        /// null means nothing is uploaded.
        /// </summary>
        private void ExecuteResend()
        {
            var aSettings = MigrationUtils.Instance.UiHelper.EnsureSettings();
            if (aSettings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.CheckSession))
            {
                using var resend = new ShowExistingFilesForm();
                resend.ShowDialog(this);
                var selections = resend.GetSelectedFiles();
                if (selections is not null)
                {
                    Program.UploaderService.UploadAttachments(CreateSessionInfo(), null, selections);
                }
            }
        }

        private void cmdFileLink_Click(object sender, EventArgs e)
        {
            // The point passed on is the button's Location mapped through this control's
            // PointToScreen.
            DoCreateFileLink(PointToScreen(cmdFileLink.Location));
        }

        private void cmdConfigure_Paint(object sender, PaintEventArgs e)
        {

        }

        private void cmdConfigure_Click(object sender, EventArgs e)
        {
            // Opens the login and settings dialog modally. A save raises SettingsProvider.Saved,
            // which brings the toolbar up to date through ApplyResources.
            MigrationUtils.Instance.UiHelper.ShowLogin(this, MigrationUtils.Instance.SettingsProvider, ShowLoginBehavior.Modal, DisplayConfigRequest.Async, false);
        }

        /// <summary>
        /// Raised on the UI thread. A failed fetch is only traced, and the rows stay as they were.
        /// </summary>
        private void bgUpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error is not null)
            {
                Utils.Trace(e.Error);
                return;
            }
            
            // The filter is lazy: it runs when UpdateHandler copies the items into its sorted
            // list.
            UpdateWith(ApplyFilter((IEnumerable<BatchElement>)e.Result!));
        }

        /// <summary>
        /// Runs on a worker thread, so it only fetches data and touches no controls.
        /// </summary>
        private void bgUpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = Program.UploaderService.Logic.GetPendingItems();
        }
    }
}
