/*
 * Coordinates the Outlook add-in's lifecycle, settings, pre-send checks and ribbon refresh on top
 * of a Component. The constructor subscribes to settings saves and runs ProcessLoadSettings at
 * once, which rebuilds the shared DefaultPreferences, applies the UI culture and invalidates the
 * ribbon. The host calls OnInitialize and then OnStartupComplete, each moving RunningState
 * forward; moving it to ShutdownBegun may stop the upload agent. On send,
 * ConfirmPrivateMessageMode, FixExpirationDownload and RunCollectAddresses each check or adjust a
 * SendItemProcessor and return false to stop. When they change preferences, they raise
 * RibbonRelevantPreferencesUpdated so ribbon state can be refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using SelveNor.PluginActions;
using SelveNor.Settings;
using SelveNor.Wcf;
using Microsoft.Office.Interop.Outlook;
using MapiWrapper2;
using Action = System.Action;
using Exception = System.Exception;

namespace SelveNor
{
    internal sealed class MainLogic : Component, IRibbonStructureLogic, IRibbonRefreshController
    {
        /// <summary>
        /// Backing field for RunningState; it is only changed through the setter, so every
        /// transition is traced.
        /// </summary>
        private RunningState _runningState;

        public ActiveItemProcessor ActiveItemProcessor
        {
            get { return ActionServices.ActiveItemProcessor; }
        }

        public RunningState RunningState
        {
            get { return _runningState; }
            set
            {
                // Assigning the current state again does nothing, so a repeated ShutdownBegun does
                // not log twice or send a second terminate request.
                if(_runningState != value)
                {
                    _runningState = value;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Running state: {0}", value));

                    if (_runningState == RunningState.ShutdownBegun)
                    {
                        // The policy is read as a bool defaulting to false; only when it is true,
                        // and only if an uploader is already connected, is the agent told to
                        // terminate. The null-conditional call skips the step when there is no
                        // UploadFileProcessor.
                        if (SettingsHelper.GetBoolPolicySetting(SettingsProvider.CurrentSettings, "CloseAgentOnQuitOutlook")
                            .GetValueOrDefault(false))
                        {
                            UploadFileProcessor?.ExecuteWithUploaderIfConnected(s => s.TerminateAgent())
                                ;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file drop list from the clipboard, which Windows Forms only allows on an STA
        /// thread. A helper is returned even when nothing was copied. UseDirectUploads is only set
        /// when there are files, and it defaults to true if the policy is unset.
        /// </summary>
        public AttachFilesHelper OnPaste()
        {
            var dropList = Clipboard.GetFileDropList().Cast<string>().ToArray();
            var helper = new AttachFilesHelper { MainLogic = this, SourceFilePaths = dropList };

            if (helper.HasFiles)
            {
                helper.UseDirectUploads = SettingsHelper.GetBoolPolicySetting(SettingsProvider.CurrentSettings, "UseDirectUploadsOnPaste")
                        .GetValueOrDefault(true);
            }
            
            return helper;
        }

        /// <summary>
        /// Runs the action and, on error, logs it and asks the user to Abort, Retry or Ignore.
        /// Retry loops and runs the action again, Abort runs failedAction and stops, and Ignore
        /// stops without running failedAction. A null action counts as success.
        /// </summary>
        public void ExecuteWithShowErrorAbortRetryIgnore(Action a, Action failedAction, IFormattable logInfo)
        {
            while (true)
            {
                var ex = Utils.ExecuteAndReturnError(() =>
                {
                    using(Utils.VerboseActionLogger(logInfo))
                    {
                        a?.Invoke();
                    }
                });

                if (ex == null)
                    return;

                Utils.LogError(ex);

                var button = MessageBox.Show(BasicFormUtils.WindowFromHandle(_environmentInfo.ActiveWindowHandle), ex.Message, AddinResources.AddinName, MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
                if (button == DialogResult.Abort)
                {
                    failedAction();
                    break;
                }

                if (button != DialogResult.Retry)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false only when the user cancels the confirmation dialog, which stops the send.
        /// Yes keeps private mode. No turns it off, marks the preferences for update and notifies
        /// ribbon listeners. The dialog is skipped when a cancel is already requested or when
        /// private mode or activation is off.
        /// </summary>
        internal bool ConfirmPrivateMessageMode(SendItemProcessor processor)
        {
            if (!processor.CancelRequested &&
                processor.Preferences.PrivateMessageMode &&
                processor.Preferences.Activated)
            {
                var dialogResult = BasicFormUtils.ShowYesNoCancel(BasicFormUtils.WindowFromHandle(_environmentInfo.ActiveWindowHandle),
                    Utils.Format(AddinResources.PleaseConfirm, ButtonCaptions.SecureSendCaption));

                if (dialogResult == null)
                    return false;

                if (dialogResult == false)
                {
                    processor.Preferences.PrivateMessageMode = false;
                    processor.SetNeedUpdatePreferences();
                    RaiseRelevantPreferencesUpdated();
                }
            }

            // Private mode is forced off whenever the preferences are not activated. This happens
            // without SetNeedUpdatePreferences, so it only affects this processor's copy.
            if(!processor.Preferences.Activated)
            {
                processor.Preferences.PrivateMessageMode = false;
            }
            return true;
        }



        /// <summary>
        /// Applies when policy requires expiry by download count and the count is zero or negative.
        /// If UseNumberOfDownloadsWhenBlank is positive, for example 5, a count of 0 becomes 5 and
        /// the send goes on. If it is 0 or less, the user is warned to enter a number and false
        /// stops the send.
        /// </summary>
        internal bool FixExpirationDownload(SendItemProcessor processor)
        {
            if(processor.UseSettings.RequireExpirationDownload && processor.Preferences.ExpiresAfterDownloads <= 0)
            {
                int num = processor.UseSettings.UseNumberOfDownloadsWhenBlank;
                if (num > 0)
                {
                    processor.Preferences.ExpiresAfterDownloads = num;
                    processor.SetNeedUpdatePreferences();
                    RaiseRelevantPreferencesUpdated();
                    
                    Utils.TraceInformation(Utils.Format("UseNumberOfDownloadsWhenBlank policy sets number of downloads to {0}", num));
                }
                else
                {
                    _uiHelper.UiShowWarning(string.Format(CultureInfo.CurrentCulture, AddinResources.PleaseEnter,
                        ButtonCaptions.LabelNumberOfDownloadsShort));

                    return false;
                }
            }

            return true;
        }

        public void UiNotifyError(string message)
        {
            _uiHelper.UiNotifyError(message);
        }

        /// <summary>
        /// Builds a case-insensitive set of the trimmed, non-blank configured aliases, so an alias
        /// padded with spaces still matches the same address in different case. With no aliases and
        /// AlwaysSendSender unset, the result is null. Otherwise it returns the first resolved
        /// sender address: any address when no aliases are set, or the first one in the set when
        /// they are. If nothing matches, it also returns null.
        /// </summary>
        private string PickSenderAlias(object comItem)
        {
            var settings = SettingsProvider.CurrentSettings;
            var hashSet = new HashSet<string>((from s in (settings.SenderAliases ?? Enumerable.Empty<string>())
                where !string.IsNullOrWhiteSpace(s)
                select s.Trim()), StringComparer.OrdinalIgnoreCase);

            var hasSettings = hashSet.Count > 0;
            
            if(hasSettings || SettingsHelper.GetBoolPolicySetting(settings, "AlwaysSendSender").GetValueOrDefault(false))
            {
                if(Utils.VerboseLoggingEnabled && hasSettings)
                {
                    Utils.TraceVerbose($"Settings indicate {(hashSet.Count)} sender aliases: {string.Join(",", hashSet)}.");
                }

                foreach (var c in _addressProcessor.ResolveSenderEmailAddress(comItem))
                {
                    if (!hasSettings || hashSet.Contains(c))
                        return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every recipient into the processor and then sets the sender. It returns false
        /// as soon as the address processor has warned about a failure or asked to stop, which
        /// happens before the sender is set.
        /// </summary>
        internal bool RunCollectAddresses(object comItem, SendItemProcessor processor)
        {
            _addressProcessor.WarnedOnFailure = false;
            try
            {
                // An owner window for the distribution-list warning is only passed when
                // WarnOnSendToDistributionList is on; null leaves no owner for those warnings.
                _addressProcessor.ResetWarnings(processor.UseSettings.WarnOnSendToDistributionList
                    ? BasicFormUtils.WindowFromHandle(_environmentInfo.ActiveWindowHandle)
                    : null);
                foreach (var item in _addressProcessor.GetRecipients(comItem, true))
                {
                    RecipientType? recType;
                    // The originator is skipped, To and CC map directly, and every other Outlook
                    // recipient type is treated as Bcc.
                    switch (item.Value)
                    {
                        case OlMailRecipientType.olOriginator:
                            recType = null;
                            break;
                        case OlMailRecipientType.olTo:
                            recType = RecipientType.To;
                            break;
                        case OlMailRecipientType.olCC:
                            recType = RecipientType.Cc;
                            break;
                        default:
                            recType = RecipientType.Bcc;
                            break;
                    }

                    if (recType != null)
                    {
                        processor.AddRecipients(recType.Value, _addressProcessor.GetAddresses(item.Key));
                        if (_addressProcessor.WarnedOnFailure || _addressProcessor.NeedStop)
                            return false;
                    }
                }

                processor.SetSender(PickSenderAlias(comItem));
            }
            finally
            {
                // Runs even after an early return or an exception, so warning state and owner
                // window never carry over to the next send.
                _addressProcessor.ResetWarnings(null);
            }
            return true;
        }

        /// <summary>
        /// Asks the uploader to close its dialogs tied to this Outlook window; nothing happens when
        /// the window has no native handle.
        /// </summary>
        public void CloseSubWindows(object window, OutlookItemContext itemContext)
        {
            var handle = ActionServices.HostInfo.GetWindowHandle(window);
            if (handle != IntPtr.Zero)
            {
                UploadFileProcessor.ExecuteWithUploader(s => s.CloseAllDialogs(new NativeWindowInfo { Handle = handle.ToInt64() }));
            }
        }

        public void OnInitialize()
        {
            RunningState = RunningState.Initializing;

            try
            {
                // Visual styles only change how dialogs look, so a failure here is swallowed and
                // initialization goes on.
                System.Windows.Forms.Application.EnableVisualStyles();
            }
            catch
            {
                // Ignore failure - not critical.
            }

            // The tracing session is tied to this component's lifetime through AddDisposable.
            AddDisposable(CoreLogic.Instance.TracingModule.StartTracing(Utils.EnvironmentInfo, false));
        }

        /// <summary>
        /// Null is ignored. Otherwise the object is wrapped and added to Container, so disposing
        /// that container also disposes the object.
        /// </summary>
        public void AddDisposable(IDisposable component)
        {
            if (component != null)
                Container.Add(new GenericComponent(component));
        }

        /// <summary>
        /// Adapts any IDisposable to Component so that Container can own it.
        /// </summary>
        private class GenericComponent : Component
        {
            private readonly IDisposable _disposable;

            public GenericComponent(IDisposable disposable)
            {
                _disposable = disposable;
            }

            protected override void Dispose(bool disposing)
            {
                // The wrapped object is only disposed on an explicit Dispose, not on the finalizer
                // path.
                if (disposing)
                    _disposable.Dispose();

                base.Dispose(disposing);
            }
        }

        public void OnStartupComplete()
        {
            RunningState = RunningState.Initialized;

            // Records the calling thread as the main UI thread, so this must be called from
            // Outlook's UI thread.
            _uiHelper.SetMainUIThread(Thread.CurrentThread);

            // The same policy is read here as an integer. Values 0 and 2 do nothing, while any
            // other value, such as 1, starts polling through the remote uploading service factory.
            var policy = SettingsHelper.GetIntPolicySetting(SettingsProvider.CurrentSettings, "CloseAgentOnQuitOutlook").GetValueOrDefault(0);
            switch(policy)
            {
                case 0:
                case 2:
                {
                    break;
                }
                default:
                {
                    ClassFactory.Instance.CreatePolicy<RemoteUploadingServiceFactory>().StartPolling();
                    break;
                }
            }
        }

        private readonly ISettingsProvider _settingsProvider;

        public ISettingsProvider SettingsProvider
        {
            get { return _settingsProvider; }
        }

        private readonly IUiHelper _uiHelper;

        public UiExecutorHelper UiExecutorHelper
        {
            get { return uiExecutorHelper; }
        }

        private readonly SmtpAddressProcessor _addressProcessor;

        private readonly UiExecutorHelper uiExecutorHelper;

        private readonly IEnvironmentInformation _environmentInfo;
        private readonly ActionServices _actionServices;

        private readonly ICultureManager _cultureManager;

        /// <summary>
        /// _addressProcessor is assigned before ProcessLoadSettings runs, because that method
        /// writes UsePrimarySmtpAddressFirst on it. Loading right away means defaults and culture
        /// are in place before any ribbon callback.
        /// </summary>
        public MainLogic(ISettingsProvider settingsProvider, IUiHelper uiHelper, ActionServices actionServices, SmtpAddressProcessor addressProcessor,
            IEnvironmentInformation environmentInfo, ICultureManager cultureManager)
        {
            _settingsProvider = settingsProvider;
            _uiHelper = uiHelper;
            _environmentInfo = environmentInfo;
            _cultureManager = cultureManager;
            _actionServices = actionServices;
            uiExecutorHelper = new UiExecutorHelper(uiHelper);

            _addressProcessor = addressProcessor;
            settingsProvider.Saved += SettingsProvider_Saved;
            ProcessLoadSettings();
        }

        /// <summary>
        /// Drops the cached item state for the window before invalidating, so the ribbon's
        /// callbacks rebuild state instead of reusing stale values.
        /// </summary>
        public void RefreshWindowRibbon(object comWindow)
        {
            _actionServices.ActiveItemProcessor.DropCache(comWindow);

            InvalidateRibbon();
        }

        public void InvalidateRibbon()
        {
            _actionServices.InvalidateRibbon();
        }

        public ActionServices ActionServices
        {
            get { return _actionServices; }
        }

        public UploadFileProcessor UploadFileProcessor
        {
            get { return _actionServices.UploadFileProcessor; }
        }

        private void SettingsProvider_Saved(object sender, EventArgs e)
        {
            ProcessLoadSettings();
        }

        /// <summary>
        /// Returns null when Outlook reports no active window, so dialogs opened with it get no
        /// owner.
        /// </summary>
        private SelveNor.Wcf.NativeWindowInfo activeNativeWindowInfo
        {
            get
            {
                var activeWindowHandle = _environmentInfo.ActiveWindowHandle;
                return activeWindowHandle != IntPtr.Zero ?
                new NativeWindowInfo { Handle = activeWindowHandle.ToInt64() } :
                    null;
            }
        }

        /// <summary>
        /// Opens the uploader's configuration dialog owned by the active window, passing the host's
        /// default email domains. When the call returns, the culture is applied again and the
        /// ribbon refreshed, in case the language setting changed.
        /// </summary>
        public void LaunchSetup()
        {
            var wnd = activeNativeWindowInfo;
            UploadFileProcessor.ExecuteWithUploader(s => s.DisplayConfigDialog(wnd, new DisplayConfigRequest()
            {
                InSync = true,
                DefaultEmailDomains = ActionServices.HostInfo.GetDefaultEmailDomains()
            }));

            RefreshRibbonOnPotentialCultureChange(_settingsProvider.CurrentSettings);
        }

        public void ConnectUploader()
        {
            // Errors from CloseAllDialogs are logged inside the uploader callback rather than
            // thrown to the caller.
            UploadFileProcessor.ExecuteWithUploader(s =>
                {
                    Utils.ExecuteAndLogError(() => s.CloseAllDialogs(null));
                }
            );
        }

        public IOutlookSessionHelper SessionHelper { get; set; }

        /// <summary>
        /// Unlike OnPaste, direct uploads are always on here. A new email is created and displayed,
        /// then filled in by RunAttachFiles, and errors are logged instead of thrown.
        /// </summary>
        public void DisplaySendFiles(string[] sourceFilePaths)
        {
            var helper = new AttachFilesHelper
            {
                MainLogic = this,
                SourceFilePaths = sourceFilePaths,
                UseDirectUploads = true,
            };

            Utils.ExecuteAndLogError(() =>
            {
                SessionHelper.CreateAndDisplayEmail(
                    ActionServices.ItemWrapperFactory,
                    // RunAttachFiles returns whether files were attached; the populate callback returns nothing
                    w => helper.RunAttachFiles(w));

            });
        }

        /// <summary>
        /// A single static instance shared by the process. ProcessLoadSettings changes this same
        /// object in place, so anyone holding the reference sees the new values. The values here
        /// only apply until settings are first loaded.
        /// </summary>
        public static OutlookItemPreferences DefaultPreferences { get; set; } = new OutlookItemPreferences()
        {
            PrivateMessageMode = false,
            SelectedAnyone = false,
            SelectedSecureOption = SecureOption.LinkAllowForward,
            ExpiresAfterDownloads = 3,
            ExpiresAfterDays = 7
        };

        public static bool IsItemSupported(object item)
        {
            return LateBindingOutlookItemWrapper.IsItemSupported(item);
        }

        public void OverrideOutlookPolicies()
        {
            UiExecutorHelper.ExecuteAndNotifyError(OverrideOutlookPoliciesInner);
        }

        /// <summary>
        /// Does nothing without a session helper or unless the EnableOverrideOutlookPolicies policy
        /// is true. MaxMbSize is multiplied by 1024 and capped at 2095104, and values below 1 use
        /// the cap directly. For example, 25 gives 25600, and 5000 gives 5120000, which is capped
        /// to 2095104.
        /// </summary>
        private void OverrideOutlookPoliciesInner()
        {
            if (SessionHelper == null)
                return;

            var settings = _settingsProvider.CurrentSettings;
            var enable = SettingsHelper.GetBoolPolicySetting(settings, "EnableOverrideOutlookPolicies").GetValueOrDefault(false);
            
            if (!enable)
                return;
            var maxMbSize = settings.MaxMbSize;

            int maxSize;
            if (maxMbSize < 1)
            {
                maxSize = 2095104;
            }
            else
            {
                maxSize = Math.Min(2095104, (int)maxMbSize * 1024);
            }

            SessionHelper.SetMaxMessageSize(maxSize);
        }

        public bool AttachmentHandlingCanBeActivated()
        {
            return ActiveItemAttachmentProcessor.AttachmentHandlingCanBeActivated(_settingsProvider.CurrentSettings);
        }

        public bool OverrideAttachFileDialogInUi()
        {
            return _settingsProvider.CurrentSettings.OverrideAttachFileDialog != OverrideAttachAllOutlookFilesDialog.Nothing;
        }

        private void ProcessLoadSettings()
        {
            // Not a copy: this is the shared DefaultPreferences object, so each assignment below
            // is visible at once.
            var preferences = DefaultPreferences;

            var lfSettings = _settingsProvider.CurrentSettings;

            preferences.PrivateMessageMode = lfSettings.ApiDefaultPrivateMessage;

            var availChecker = new SecureOptionAvailabilityChecker(lfSettings);
            // Private mode is set first because it disables Anyone in the checker before the
            // default secure option is resolved.
            if(preferences.PrivateMessageMode)
                availChecker.CanUseAnyone = false;

            preferences.SelectedSecureOption = availChecker.ResolveAvailableOption(lfSettings.DefaultSecureOptions);

            // SelectedAnyone follows the configured default, not the resolved option, and the
            // check below clears it when Anyone is not allowed.
            preferences.SelectedAnyone = lfSettings.DefaultSecureOptions == SecureOption.Anyone;

            preferences.ExpiresAfterDays = lfSettings.DefaultDaysExpiration;

            preferences.ExpiresAfterDownloads = lfSettings.DefaultExpirationDownloadCountResolved;

            preferences.Sender = lfSettings.PreferredSenderAlias;

            if (preferences.SelectedAnyone && !lfSettings.CanUseAnyone)
                preferences.SelectedAnyone = false;

            DefaultPreferences = preferences;

            _addressProcessor.UsePrimarySmtpAddressFirst = lfSettings.UsePrimarySmtpAddressFirst;

            RefreshRibbonOnPotentialCultureChange(lfSettings);
            // Custom shared email domains from policy are handed to EmailDomainHelper each time
            // settings load.
            EmailDomainHelper.AddCustomSharedEmailDomains(SettingsHelper.GetStringArrayPolicySetting(lfSettings, "AddCustomSharedEmailDomains"));
        }

        public void RestoreCurrentUICulture()
        {
            RefreshRibbonOnPotentialCultureChange(_settingsProvider.CurrentSettings);
        }

        /// <summary>
        /// The culture is set before invalidating, so the ribbon reloads its labels in the
        /// configured language.
        /// </summary>
        private void RefreshRibbonOnPotentialCultureChange(SharedSettings settings)
        {
            _cultureManager.SetCurrentUICulture(settings.LanguageId);
            InvalidateRibbon();
        }
        /// <summary>
        /// Key for this event in the Component's Events list, which stores the handlers only once
        /// someone subscribes.
        /// </summary>
        private static readonly object RibbonRelevantPreferencesUpdatedEventKey = new object();

        public event EventHandler RibbonRelevantPreferencesUpdated
        {
            add { Events.AddHandler(RibbonRelevantPreferencesUpdatedEventKey, value); }
            remove { Events.RemoveHandler(RibbonRelevantPreferencesUpdatedEventKey, value); }
        }

        private void RaiseRelevantPreferencesUpdated()
        {
            // DynamicInvoke calls every subscribed handler in turn; when there are none, the
            // lookup returns null and nothing runs.
            Events[RibbonRelevantPreferencesUpdatedEventKey]?.DynamicInvoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A new checker is built from the current settings on each call, so answers follow saved
        /// settings at once.
        /// </summary>
        public bool IsOptionEnabled(SecureOption option)
        {
            return new SecureOptionAvailabilityChecker(SettingsProvider.CurrentSettings).IsOptionEnabled(option);
        }

        /// <summary>
        /// This and the following properties read the current settings on every access instead of
        /// caching them.
        /// </summary>
        public bool AllowChangeSecureOptions {
            get { return SettingsProvider.CurrentSettings.AllowChangeSecureOptions; }
        }

        public bool AllowChangePrivateMessage {
            get { return SettingsProvider.CurrentSettings.ApiCanChangePrivateMessage; }
        }

        public bool? OverrideVisibilityExtendedRibbon {
            get { return SettingsProvider.CurrentSettings.OverrideVisibilityExtendedRibbon; }
        }

        public bool HideManualOverrideAttachAll {
            get { return SettingsProvider.CurrentSettings.HideManualOverrideAttachAll; }
        }
    }
}
