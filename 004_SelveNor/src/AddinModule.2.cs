/*
 * Runs the Outlook add-in module. It declares the ribbon controls, keyboard shortcuts and Outlook
 * application-event hooks, and connects them to the add-in's logic. Initialization is lazy and
 * runs once: AddinInitialize, OnRibbonBeforeCreate, OnRibbonBeforeLoad, OnRibbonLoaded and
 * AddinStartupComplete each call StartInitializePlugin, and the first of them builds mainLogic,
 * ribbonHelper, the WCF host, the drag-drop handler and the ribbon structure through
 * InitializationHelper. ApplyResourceHandler then pushes localized captions and policy-driven
 * visibility into the controls, and AppEventHandler routes send and paste events into the logic.
 * Shutdown runs through OnBeginShutdown and OnFinalize. These are called either by the add-in
 * lifecycle events or by Outlook's Quit when OutlookShutdownBehavior is DoShutdown.
 */
using AddinExpress.MSO;
using SelveNor.DragDropHooks;
using SelveNor.ItemContainers;
using SelveNor.Localization;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using SelveNor.PluginActions;
using SelveNor.Services;
using SelveNor.Services.UiServices;
using SelveNor.Settings;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelveNor
{
    /// <summary>
    /// The fixed GUID and ProgId are the identity under which COM registers this module, so
    /// changing either registers it as a different add-in.
    /// </summary>
    [Guid("71EA86D8-EFD4-44CC-9137-2A27551A03B6")]
    [ProgId("SelveNor_OutlookPluginV3.AddinModule")]
    [ComVisible(true)]
    public class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Cache for the RibbonLocalizationHelper property; it stays null until that property is
        /// first read.
        /// </summary>
        private RibbonLocalizationHelper? ribbonLocalizationHelper;
        /// <summary>
        /// Null until StartInitializePlugin runs, and null again after OnFinalize.
        /// StartInitializePlugin uses it as the "already initialized" flag.
        /// </summary>
        private MainLogic? mainLogic;
        /// <summary>
        /// Assigned by InitializationHelper.RunInitializationInner; null before initialization.
        /// </summary>
        private ConfigurableRibbonHandler? ribbonHelper;
        /// <summary>
        /// Set only when the DisableKeyboardShortcuts policy equals 255. It stops SendKeysAndWait
        /// from turning HandleShortcuts back on.
        /// </summary>
        private bool disableAllKeyboardShortcuts;
        /// <summary>
        /// Created once by EnsureDragDropHandler, and disposed and cleared in OnFinalize.
        /// </summary>
        private DragDropHandler? dragDropHandler;
        /// <summary>
        /// Built lazily by CreateRibbonStructure and disposed in OnFinalize.
        /// </summary>
        private RibbonStructureHandler? ribbonStructureHandler;
        /// <summary>
        /// Created inside CreateRibbonStructure, so it is null until the ribbon structure exists;
        /// ribbonCommandAttach_OnAction checks for that.
        /// </summary>
        private RibbonCommandsHandler? ribbonCommandsHandler;
        /// <summary>
        /// Owns every designer-created control. Dispose releases it, and mainLogic is added to it
        /// and removed from it during the add-in's lifetime.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Images are addressed by index through the Image properties set in InitializeComponent.
        /// Index 0 is the first key set there, and so on.
        /// </summary>
        private ImageList imageList32;
        /// <summary>
        /// The fields from here down are created and configured in InitializeComponent.
        /// ApplyResourceHandler later overwrites their captions and glyphs.
        /// </summary>
        private ADXRibbonTab adxRibbonTabSendMsg;
        private ADXRibbonGroup adxRibbonGroupIncludeSendMsg;
        private ADXRibbonSplitButton btnSecureAttachSplit;
        private ADXRibbonMenu btnSecureAttachSplitMenu;
        private ADXRibbonButton btnSecureAttach;
        private ADXRibbonButton btnSecureAttachFolder;
        private ADXRibbonButton btnSecureAttachAll;
        private ADXRibbonButton btnInsertFileRequest;
        private ADXRibbonButton btnSecureSend;
        private ADXRibbonButton btnSecureResend;
        private ADXRibbonButton btnButtonSetup;
        private ADXRibbonDialogBoxLauncher adxRibbonSetupLauncher;
        private ADXRibbonCheckBox adxRibbonTabSendMsgPrivateMessage;
        private ADXRibbonGallery adxRibbonGallerySecuritySelectorSendMsg;
        private ADXRibbonItem adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly;
        private ADXRibbonItem adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal;
        private ADXRibbonItem adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain;
        private ADXRibbonItem adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink;
        private ADXRibbonBox adxRibbonBoxTabSendMsgBottom;
        private ADXRibbonBox adxRibbonBoxTabSendMsgTop;
        private ADXRibbonTab adxRibbonTabInlineResponse;
        private ADXRibbonGroup adxRibbonGroupInlineResponse;
        private ADXRibbonTab adxRibbonTabMeetings;
        private ADXRibbonGroup adxRibbonGroupMeeting;
        private ADXRibbonMenu adxRibbonSplitButtonMenuAppointmentAttach;
        private ADXRibbonButton adxRibbonButtonAppointmentAttach;
        private ADXRibbonButton adxRibbonButtonAppointmentFolder;
        private ADXRibbonButton adxRibbonButtonAppointmentAttachAll;
        private ADXRibbonButton adxMeetingInsertFileRequest;
        private ADXRibbonButton adxRibbonButtonAppointmentSecureSend;
        private ADXRibbonButton adxRibbonButtonAppointmentResend;
        private ADXRibbonButton adxMeetingSetup;
        private ADXOutlookAppEvents adxOutlookAppEvents;
        private ADXRibbonDropDown adxRibbonTabSendMsgDownloads;
        private ADXRibbonButton adxRibbonTabSendMsgDownloadsCustom;
        private ADXRibbonItem adxRibbonItem1;
        private ADXRibbonItem adxRibbonItem2;
        private ADXRibbonItem adxRibbonItem3;
        private ADXRibbonItem adxRibbonItem4;
        private ADXRibbonItem adxRibbonItem5;
        private ADXRibbonDropDown adxRibbonTabSendMsgExpires;
        private ADXRibbonButton adxRibbonTabSendMsgExpiresCustom;
        private ADXRibbonItem adxRibbonItem6;
        private ADXRibbonItem adxRibbonItem7;
        private ADXRibbonItem adxRibbonItem8;
        private ADXRibbonGallery adxRibbonGalleryAutoUploadSelectorSendMsg;
        private ADXRibbonItem adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault;
        private ADXRibbonItem adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn;
        private ADXRibbonItem adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff;
        private ADXRibbonCheckBox adxRibbonTabSendMsgRequireAuthentication;
        private ADXRibbonCommand ribbonCommandBrowseToAttach;
        private ADXRibbonCommand ribbonCommandAttach;
        private ADXKeyboardShortcut adxKeyboardShortcutPasteShiftIns;
        private ADXKeyboardShortcut adxKeyboardShortcutPasteCtrlV;
        private ADXRibbonCommand adxRibbonCommandPaste;
        /// <summary>
        /// The replacement Include group and its Attach File button are shown only when the
        /// ReplaceIncludeFile policy is true. The built-in group is hidden in that case.
        /// </summary>
        private ADXRibbonGroup adxRibbonGroupIncludeReplacement;
        private ADXRibbonButton adxRibbonGroupIncludeReplacementAttachFile;
        private ADXRibbonGroup adxRibbonGroupIncludeBuiltIn;
        private ADXRibbonMenu adxRibbonGroupIncludeReplacementSignatures;

        /// <summary>
        /// Lazily creates the localization helper through the class factory and reuses it on later
        /// reads.
        /// </summary>
        private RibbonLocalizationHelper RibbonLocalizationHelper
        {
            get
            {
                // Bootstrapping must come first because CreatePolicy goes through
                // ClassFactory.Instance. The call returns at once when a factory instance already
                // exists.
                InitializationHelper.DoBootstrapping();
                return this.ribbonLocalizationHelper ?? (this.ribbonLocalizationHelper = InitializationHelper.CreatePolicy<RibbonLocalizationHelper>());
            }
        }

        /// <summary>
        /// Only builds the designer components; the plugin logic is created later, by the first
        /// lifecycle or ribbon event.
        /// </summary>
        public AddinModule() => this.InitializeComponent();

        /// <summary>
        /// Recreates the container if it is null. RunInitializationInner and OnFinalize use it to
        /// add and remove mainLogic.
        /// </summary>
        public override IContainer GetContainer()
        {
            if (this.components == null)
                this.components = new Container();
            return (IContainer)this.components;
        }

        /// <summary>
        /// COM registration and unregistration are delegated entirely to the Add-in Express base
        /// implementation.
        /// </summary>
        [ComRegisterFunction]
        private static void AddinRegister(Type t) => ADXAddinModule.ADXRegister(t);

        [ComUnregisterFunction]
        private static void AddinUnregister(Type t) => ADXAddinModule.ADXUnregister(t);

        public override void UninstallControls() => base.UninstallControls();

        /// <summary>
        /// The as-cast yields null when the framework's current instance is not this module type.
        /// </summary>
        public static AddinModule CurrentInstance => ADXAddinModule.CurrentInstance as AddinModule;

        /// <summary>
        /// Null when the host application object is not an Outlook application.
        /// </summary>
        internal Microsoft.Office.Interop.Outlook._Application OutlookApp => this.HostApplication as Microsoft.Office.Interop.Outlook._Application;

        /// <summary>
        /// Initialization is attempted first; it does nothing if an earlier event already ran it,
        /// and it ensures mainLogic exists for the calls that follow.
        /// </summary>
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            Utils.ExecuteAndLogError(new Action(this.StartInitializePlugin));
            this.mainLogic.OnStartupComplete();
            // Applies resources without a reload, because the ribbon is reloaded explicitly at the
            // end of this handler.
            this.ApplyResources();
            // The session helper is attached only here, after Outlook reports startup complete.
            this.mainLogic.SessionHelper = new OutlookSessionHelper(this.OutlookApp);
            this.ReloadRibbon();
        }

        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            // Runs initialization and then mainLogic's OnInitialize. The null-conditional skips
            // the second call when no mainLogic was created.
            Utils.ExecuteAndLogError(this.StartInitializePlugin, () => this.mainLogic?.OnInitialize());
        }

        /// <summary>
        /// Click handler of the replacement Attach File button; it opens the add-in's own
        /// attach-file dialog for the clicked control's window.
        /// </summary>
        private void adxRibbonButtonAttachFile_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Utils.ExecuteAndLogError((Action)(() => this.ribbonCommandsHandler.ExecuteUiDialogAttachFile(control)));
        }

        /// <summary>
        /// Idempotent: the mainLogic check makes every call after the first return immediately.
        /// </summary>
        private void StartInitializePlugin()
        {
            if (this.mainLogic != null)
                return;
            // RunInitialization assigns module.mainLogic early in its sequence. A failure after
            // that point still leaves the guard above tripped, so a later call does not retry.
            new InitializationHelper(this).RunInitialization();
            // A null selectedValue gives the auto-upload gallery its default glyph until the user
            // chooses a value.
            new ApplyResourceHandler(this).UpdateUploadPreferenceGlyphs(new bool?());
            // A missing policy reads as 0. Any nonzero value disables the two paste shortcuts, and
            // exactly 255 also turns off shortcut handling for the whole module. For example, 1
            // disables only paste, while 255 disables both paste and HandleShortcuts.
            int keyboardShortcutsPolicy = SettingsHelper.GetIntPolicySetting(this.mainLogic.SettingsProvider.CurrentSettings, "DisableKeyboardShortcuts").GetValueOrDefault(0);
            if (keyboardShortcutsPolicy != 0)
            {
                this.adxKeyboardShortcutPasteCtrlV.Enabled = false;
                this.adxKeyboardShortcutPasteShiftIns.Enabled = false;
            }
            if (keyboardShortcutsPolicy != 255)
                return;
            this.disableAllKeyboardShortcuts = true;
            this.HandleShortcuts = false;
        }

        /// <summary>
        /// Raised by mainLogic, which this module subscribes to in RunInitializationInner. It
        /// refreshes the dropdown width hints and then redraws the ribbon.
        /// </summary>
        private void MainLogic_RibbonRelevantPreferencesUpdated(object sender, EventArgs e)
        {
            this.UpdateRibbonValues();
            this.ribbonHelper?.InvalidateRibbon();
        }

        /// <summary>
        /// SizeString sets the width of a ribbon dropdown so that it fits the given text. The
        /// Expires dropdown is sized for the localized text formatted with 9999 days, so the
        /// longest expected expiry fits.
        /// </summary>
        private void UpdateRibbonValues()
        {
            this.adxRibbonTabSendMsgDownloads.SizeString = this.RibbonLocalizationHelper.NoLimit;
            this.adxRibbonTabSendMsgExpires.SizeString = Utils.Format(this.RibbonLocalizationHelper.ExpiresInDays, (object)9999);
        }

        private void AddinModule_AddinFinalize(object sender, EventArgs e) => this.OnFinalize();

        /// <summary>
        /// Does nothing before initialization, because mainLogic is still null then.
        /// </summary>
        private void ReloadRibbon() => this.mainLogic?.InvalidateRibbon();

        /// <summary>
        /// Called for each ribbon Outlook loads. The returned e.Xml replaces the ribbon
        /// customization for that RibbonId.
        /// </summary>
        private void AddinModule_OnRibbonBeforeLoad(object sender, ADXRibbonBeforeLoadEventArgs e)
        {
            Utils.ExecuteAndLogError((Action)(() =>
            {
                this.StartInitializePlugin();
                // Trailing NUL characters are trimmed only from the copy used for logging and
                // comparison. The untrimmed e.Xml is what the handler below receives.
                string settingsXml = e.Xml.TrimEnd(new char[] { '\0' });
                if (Utils.EnvironmentInfo.VerboseLoggingEnabled)
                {
                    Utils.TraceVerbose(e.RibbonId + " being initialized with " + settingsXml);
                }
                // This ribbon id gets empty XML, so none of this add-in's controls are loaded into
                // it.
                if (e.RibbonId == "Microsoft.Mso.IMLayerUI")
                {
                    e.Xml = "";
                }
                else
                {
                    e.Xml = this.ribbonHelper.HandleRibbonBeforeLoad(e.RibbonId, e.Xml);
                    // Some ribbon loads require resources to be applied again. Passing true makes
                    // ApplyResources reload the ribbon afterwards.
                    if (this.ribbonHelper.NeedApplyResourcesAfterRibbonLoad)
                        this.ApplyResources(true);
                    // The second trace is written only when verbose logging is on and the handler
                    // actually changed the XML.
                    if (!Utils.EnvironmentInfo.VerboseLoggingEnabled || !(settingsXml != e.Xml))
                        return;
                    Utils.TraceVerbose(e.RibbonId + " is initialized with " + e.Xml);
                }
            }));
        }

        /// <summary>
        /// Overload chain: each overload defaults the missing flags to false and finally calls
        /// ApplyResourcesInnerHandler under error logging.
        /// </summary>
        private void ApplyResources() => this.ApplyResources(false);

        private void ApplyResources(bool reloadAfterAction) => this.ApplyResourcesInner(reloadAfterAction);

        private void ApplyResourcesInner(bool reloadAfterAction) => this.ApplyResourcesInner(reloadAfterAction, false);

        private void ApplyResourcesInner(bool reloadAfterAction, bool forceUpdate) => this.ApplyResourcesInner(reloadAfterAction, forceUpdate, false);

        private void ApplyResourcesInner(bool reloadAfterAction, bool forceUpdate, bool visibilityOnly)
        {
            Utils.ExecuteAndLogError((Action)(() => this.ApplyResourcesInnerHandler(reloadAfterAction, forceUpdate, visibilityOnly)));
        }

        /// <summary>
        /// Dropdown sizes are always refreshed. The rest runs only once mainLogic reports
        /// Initialized, or when forceUpdate is set. CreateRibbonStructure forces it because the
        /// state may not yet be Initialized at that point.
        /// </summary>
        private void ApplyResourcesInnerHandler(bool reloadAfterAction, bool forceUpdate, bool visibilityOnly)
        {
            this.UpdateRibbonValues();
            if (!forceUpdate && this.mainLogic.RunningState != RunningState.Initialized)
                return;
            new ApplyResourceHandler(this).ApplyResourcesInnerHandler(reloadAfterAction, visibilityOnly);
        }

        /// <summary>
        /// Registers ribbonHelper.InvalidateRibbon with ActionServices so that the logic can
        /// request ribbon refreshes. It then reapplies resources if the loaded ribbon needs that.
        /// </summary>
        private void AddinModule_OnRibbonLoaded(object sender, IRibbonUI ribbon)
        {
            this.StartInitializePlugin();
            this.mainLogic.ActionServices.AddInvalidateRibbonAction(new Action(this.ribbonHelper.InvalidateRibbon));
            if (!this.ribbonHelper.NeedApplyResourcesAfterRibbonLoad)
                return;
            this.ApplyResources();
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e) => this.OnBeginShutdown();

        /// <summary>
        /// Marks the logic as shutting down before the class factory is shut down. This handles
        /// both AddinBeginShutdown and an Outlook Quit.
        /// </summary>
        private void OnBeginShutdown()
        {
            if (this.mainLogic != null)
                this.mainLogic.RunningState = RunningState.ShutdownBegun;
            InitializationHelper.Shutdown();
        }

        /// <summary>
        /// Clears every field it releases, so a second call, for example Quit followed by
        /// AddinFinalize, finds nothing left to dispose.
        /// </summary>
        private void OnFinalize()
        {
            if (this.mainLogic != null)
            {
                this.mainLogic.RunningState = RunningState.Finalized;
                // The event is unsubscribed before disposal so that a disposed mainLogic cannot
                // call back into this module.
                this.mainLogic.RibbonRelevantPreferencesUpdated -= new EventHandler(this.MainLogic_RibbonRelevantPreferencesUpdated);
                this.mainLogic.Dispose();
                ((IContainer)this.GetContainer()).Remove((IComponent)this.mainLogic);
                this.mainLogic = (MainLogic)null;
            }
            this.ribbonStructureHandler?.Dispose();
            this.ribbonStructureHandler = (RibbonStructureHandler)null;
            this.dragDropHandler?.Dispose();
            this.dragDropHandler = (DragDropHandler)null;
        }

        /// <summary>
        /// Outlook's Quit triggers full shutdown and finalization only when OutlookShutdownBehavior
        /// is DoShutdown. The trace text records which behavior was in effect.
        /// </summary>
        private void adxOutlookAppEvents_Quit(object sender, EventArgs e)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                if (this.OutlookShutdownBehavior != OutlookShutdownBehavior.DoShutdown)
                    return;
                this.OnBeginShutdown();
                this.OnFinalize();
            }), FormattableStringFactory.Create("{0}, {1}={2}", new object[] { "adxOutlookAppEvents_Quit", "OutlookShutdownBehavior", this.OutlookShutdownBehavior }));
        }

        /// <summary>
        /// Outlook policies are overridden again after autodiscover, and after each sync (see
        /// SyncEnd below).
        /// </summary>
        private void adxOutlookAppEvents_AutoDiscoverComplete(object sender, EventArgs e)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() => { this.mainLogic?.OverrideOutlookPolicies(); }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_AutoDiscoverComplete) }));
        }

        private void adxOutlookAppEvents_SyncEnd(object sender, object syncObject)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.mainLogic?.OverrideOutlookPolicies();
            }), FormattableStringFactory.Create("{0}", new object[] { "adxOutlookAppEvents_SyncEnd" }));
        }

        /// <summary>
        /// OnItemSend returns true when the send must be cancelled, and that value goes straight
        /// into e.Cancel. The traced action that follows is empty and only records the event.
        /// </summary>
        private void adxOutlookAppEvents_ItemSend(object sender, ADXOlItemSendEventArgs e)
        {
            e.Cancel = new AppEventHandler(this).OnItemSend(e.Item);
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_ItemSend) }));
        }

        /// <summary>
        /// Refreshes the activated window's ribbon and hooks its child windows for drag-drop.
        /// </summary>
        private void adxOutlookAppEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.mainLogic?.RefreshWindowRibbon(inspector);
                this.dragDropHandler?.HookSubWindows(inspector);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_InspectorActivate) }));
        }

        private void adxOutlookAppEvents_ExplorerActivate(object sender, object explorer)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.mainLogic?.RefreshWindowRibbon(explorer);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_ExplorerActivate) }));
        }

        /// <summary>
        /// Lets the drag-drop handler attach to a newly opened inspector.
        /// </summary>
        private void adxOutlookAppEvents_NewInspector(object sender, object inspector, string folderName)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.dragDropHandler?.OnNewInspector(inspector);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_NewInspector) }));
        }

        /// <summary>
        /// Unhooks drag-drop from the closing inspector and closes any sub-windows the logic opened
        /// for it.
        /// </summary>
        private void adxOutlookAppEvents_InspectorClose(object sender, object inspector, string folderName)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.dragDropHandler?.OnInspectorClose(inspector);
                this.mainLogic.CloseSubWindows(inspector, OutlookItemContext.Inspector);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_InspectorClose) }));
        }

        /// <summary>
        /// Inline responses in the explorer get the same drag-drop hooks as inspectors; the close
        /// event below releases them and the logic's sub-windows.
        /// </summary>
        private void adxOutlookAppEvents_ExplorerInlineResponseEx(object sender, object itemObject, object sourceObject)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.dragDropHandler?.OnExplorerInlineResponseEx(itemObject, sourceObject);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_ExplorerInlineResponseEx) }));
        }

        private void adxOutlookAppEvents_ExplorerInlineResponseCloseEx(object sender, object sourceObject)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() =>
            {
                this.dragDropHandler?.OnInlineResponseCloseEx(sourceObject);
                this.mainLogic.CloseSubWindows(sourceObject, OutlookItemContext.Explorer);
            }), FormattableStringFactory.Create("{0}", new object[] { nameof(adxOutlookAppEvents_ExplorerInlineResponseCloseEx) }));
        }

        /// <summary>
        /// Ensures initialization and the ribbon structure exist before the framework generates
        /// ribbon XML.
        /// </summary>
        private void AddinModule_OnRibbonBeforeCreate(object sender, string ribbonId)
        {
            Utils.ExecuteAndTraceVerbose((Action)(() => Utils.ExecuteAndLogError(new Action(this.StartInitializePlugin), new Action(this.CreateRibbonStructure))), FormattableStringFactory.Create("{0}", new object[] { nameof(AddinModule_OnRibbonBeforeCreate) }));
        }

        /// <summary>
        /// Reading this property creates the ribbon structure on first use. RunInitializationInner
        /// relies on that.
        /// </summary>
        private RibbonStructureHandler RibbonStructureHandler
        {
            get
            {
                this.CreateRibbonStructure();
                return this.ribbonStructureHandler;
            }
        }

        /// <summary>
        /// Builds the structure once. The main compose group is tied to the Inspector context, the
        /// inline-response group to Explorer, and the meeting group to Inspector. mainLogic must
        /// already exist, because it is read here.
        /// </summary>
        private void CreateRibbonStructure()
        {
            if (this.ribbonStructureHandler != null)
                return;
            // The field is assigned before anything below runs. Reentrant reads of
            // RibbonStructureHandler, such as the one ApplyResourcesInner makes, therefore return
            // at once instead of building again.
            this.ribbonStructureHandler = new RibbonStructureHandler(this.components, this.RibbonLocalizationHelper, new RibbonMenuSecureOptionIndexConverter(this.adxRibbonGallerySecuritySelectorSendMsg)
            {
                Logic = this.mainLogic
            }, this.adxRibbonGroupIncludeSendMsg, OutlookItemContext.Inspector)
            {
                HideExtendedRibbonByDefault = this.mainLogic.HideExtendedRibbonByDefault
            };
            this.ribbonStructureHandler.AddGroup(this.adxRibbonGroupInlineResponse, "inline", OutlookItemContext.Explorer);
            this.ribbonStructureHandler.AddGroup(this.adxRibbonGroupMeeting, "meeting", OutlookItemContext.Inspector);
            // ribbonCommandsHandler is created here, so any code using it, such as
            // RunInitializationInner setting its RibbonHelper, must run after the ribbon structure
            // exists.
            AddinModule.InitializationHelper.Create<RibbonCommandsHandler>(out this.ribbonCommandsHandler);
            // Inline responses are supported from host major version 15 on. For example, 16 gives
            // true and 14 gives false.
            this.ribbonCommandsHandler.InlineResponseSupported = 15 <= this.HostMajorVersion;
            // Clicks on configurable ribbon elements are routed to the commands handler.
            this.ribbonStructureHandler.ConfigurableButtonClick += new ADXRibbonOnAction_EventHandler(this.ribbonCommandsHandler.ConfigurableRibbonElement_OnClick);
            // forceUpdate is true because the running state may not yet be Initialized while the
            // structure is first built.
            this.ApplyResourcesInner(false, true);
            // If the OutlookRibbonTabCaption policy is empty or missing, the groups stay on the
            // built-in tabs.
            string originalTabCaption = SettingsHelper.GetStringPolicySetting(this.mainLogic.SettingsProvider.CurrentSettings, "OutlookRibbonTabCaption");
            if (string.IsNullOrEmpty(originalTabCaption))
                return;
            // Branding replacement is optional. A null factory, a null filter or an empty result
            // falls back to the raw policy caption.
            string tabCaption = LocalizationFactory.Instance?.BrandingFilter?.ReplaceBrandingInformation(originalTabCaption);
            if (string.IsNullOrEmpty(tabCaption))
                tabCaption = originalTabCaption;
            this.ribbonHelper.MoveGroupsToOwnTab(tabCaption);
        }

        /// <summary>
        /// Handles both the BrowseToAttach and AttachFile commands. The built-in command is
        /// cancelled only when it is not already cancelled, the commands handler exists, attachment
        /// handling can be activated, the UI override is enabled and the add-in's dialog reports
        /// success. In every other case Outlook's own attach runs.
        /// </summary>
        private void ribbonCommandAttach_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            Utils.ExecuteAndLogError((Action)(() =>
            {
                if (e.Cancel || this.ribbonCommandsHandler == null || (!this.mainLogic.AttachmentHandlingCanBeActivated() || !this.mainLogic.OverrideAttachFileDialogInUi()) || !this.ribbonCommandsHandler.ExecuteUiDialogAttachFile(control))
                    return;
                e.Cancel = true;
            }));
        }

        /// <summary>
        /// Only AccessViolationException is marked handled; any other error is left to the
        /// framework's default handling.
        /// </summary>
        private void AddinModule_OnError(ADXErrorEventArgs e)
        {
            if (!(e.ADXError is AccessViolationException))
                return;
            e.Handled = true;
        }

        /// <summary>
        /// The argument is SendKeys notation for Shift+Insert. It is replayed when the paste
        /// attaches no files.
        /// </summary>
        private void adxKeyboardShortcutPasteShiftIns_Action(object sender)
        {
            new AppEventHandler(this).HandlePaste("+{INS}");
        }

        /// <summary>
        /// SendKeys notation for Ctrl+V, replayed the same way when no files were attached.
        /// </summary>
        private void adxKeyboardShortcutPasteCtrlV_Action(object sender)
        {
            new AppEventHandler(this).HandlePaste("^{v}");
        }

        /// <summary>
        /// Outlook's built-in Paste command is cancelled only when OnPaste attached clipboard files
        /// to the item.
        /// </summary>
        private void adxRibbonCommandPaste_OnAction(
            object sender,
            IRibbonControl control,
            bool pressed,
            ADXCancelEventArgs e)
        {
            Utils.ExecuteAndLogError((Action)(() =>
            {
                if (!new AppEventHandler(this).OnPaste(control, null))
                    return;
                e.Cancel = true;
            }));
        }

        /// <summary>
        /// Disposing the container disposes every control created in InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control inside components and sets its ribbon ID, the ribbons it appears
        /// on, its hierarchy and its image keys. It also hooks the Outlook, ribbon-command,
        /// shortcut and module lifecycle events to the handlers above. The replacement Include
        /// group starts hidden and HandleShortcuts starts true; both can be changed later by policy
        /// in ApplyResourceHandler and StartInitializePlugin. BrowseToAttach and AttachFile share
        /// one handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddinModule));
            this.imageList32 = new ImageList(this.components);
            this.adxRibbonTabSendMsg = new ADXRibbonTab(this.components);
            this.adxRibbonGroupIncludeSendMsg = new ADXRibbonGroup(this.components);
            this.btnSecureAttachSplit = new ADXRibbonSplitButton(this.components);
            this.btnSecureAttachSplitMenu = new ADXRibbonMenu(this.components);
            this.btnSecureAttach = new ADXRibbonButton(this.components);
            this.btnSecureAttachFolder = new ADXRibbonButton(this.components);
            this.btnSecureAttachAll = new ADXRibbonButton(this.components);
            this.btnInsertFileRequest = new ADXRibbonButton(this.components);
            this.btnSecureSend = new ADXRibbonButton(this.components);
            this.btnSecureResend = new ADXRibbonButton(this.components);
            this.btnButtonSetup = new ADXRibbonButton(this.components);
            this.adxRibbonGalleryAutoUploadSelectorSendMsg = new ADXRibbonGallery(this.components);
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault = new ADXRibbonItem(this.components);
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn = new ADXRibbonItem(this.components);
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff = new ADXRibbonItem(this.components);
            this.adxRibbonBoxTabSendMsgTop = new ADXRibbonBox(this.components);
            this.adxRibbonTabSendMsgRequireAuthentication = new ADXRibbonCheckBox(this.components);
            this.adxRibbonTabSendMsgPrivateMessage = new ADXRibbonCheckBox(this.components);
            this.adxRibbonGallerySecuritySelectorSendMsg = new ADXRibbonGallery(this.components);
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly = new ADXRibbonItem(this.components);
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal = new ADXRibbonItem(this.components);
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain = new ADXRibbonItem(this.components);
            this.adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink = new ADXRibbonItem(this.components);
            this.adxRibbonBoxTabSendMsgBottom = new ADXRibbonBox(this.components);
            this.adxRibbonTabSendMsgDownloads = new ADXRibbonDropDown(this.components);
            this.adxRibbonTabSendMsgDownloadsCustom = new ADXRibbonButton(this.components);
            this.adxRibbonItem1 = new ADXRibbonItem(this.components);
            this.adxRibbonItem2 = new ADXRibbonItem(this.components);
            this.adxRibbonItem3 = new ADXRibbonItem(this.components);
            this.adxRibbonItem4 = new ADXRibbonItem(this.components);
            this.adxRibbonItem5 = new ADXRibbonItem(this.components);
            this.adxRibbonTabSendMsgExpires = new ADXRibbonDropDown(this.components);
            this.adxRibbonTabSendMsgExpiresCustom = new ADXRibbonButton(this.components);
            this.adxRibbonItem6 = new ADXRibbonItem(this.components);
            this.adxRibbonItem7 = new ADXRibbonItem(this.components);
            this.adxRibbonItem8 = new ADXRibbonItem(this.components);
            this.adxRibbonSetupLauncher = new ADXRibbonDialogBoxLauncher(this.components);
            this.adxRibbonTabInlineResponse = new ADXRibbonTab(this.components);
            this.adxRibbonGroupInlineResponse = new ADXRibbonGroup(this.components);
            this.adxRibbonTabMeetings = new ADXRibbonTab(this.components);
            this.adxRibbonGroupMeeting = new ADXRibbonGroup(this.components);
            this.adxRibbonSplitButtonMenuAppointmentAttach = new ADXRibbonMenu(this.components);
            this.adxRibbonButtonAppointmentAttach = new ADXRibbonButton(this.components);
            this.adxRibbonButtonAppointmentFolder = new ADXRibbonButton(this.components);
            this.adxRibbonButtonAppointmentAttachAll = new ADXRibbonButton(this.components);
            this.adxMeetingInsertFileRequest = new ADXRibbonButton(this.components);
            this.adxRibbonButtonAppointmentSecureSend = new ADXRibbonButton(this.components);
            this.adxRibbonButtonAppointmentResend = new ADXRibbonButton(this.components);
            this.adxMeetingSetup = new ADXRibbonButton(this.components);
            this.adxOutlookAppEvents = new ADXOutlookAppEvents(this.components);
            this.ribbonCommandBrowseToAttach = new ADXRibbonCommand(this.components);
            this.ribbonCommandAttach = new ADXRibbonCommand(this.components);
            this.adxKeyboardShortcutPasteShiftIns = new ADXKeyboardShortcut(this.components);
            this.adxKeyboardShortcutPasteCtrlV = new ADXKeyboardShortcut(this.components);
            this.adxRibbonCommandPaste = new ADXRibbonCommand(this.components);
            this.adxRibbonGroupIncludeReplacementSignatures = new ADXRibbonMenu(this.components);
            this.adxRibbonGroupIncludeReplacement = new ADXRibbonGroup(this.components);
            this.adxRibbonGroupIncludeReplacementAttachFile = new ADXRibbonButton(this.components);
            this.adxRibbonGroupIncludeBuiltIn = new ADXRibbonGroup(this.components);

            this.adxRibbonGroupIncludeReplacementSignatures.Id = "adxRibbonMenu_7570f446ae01482c8e5c01c83be24b49";
            this.adxRibbonGroupIncludeReplacementSignatures.IdMso = "SignatureInsertMenu";
            this.adxRibbonGroupIncludeReplacementSignatures.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupIncludeReplacementSignatures.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            this.adxRibbonGroupIncludeReplacementSignatures.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonGroupIncludeReplacement.AutoScale = true;
            this.adxRibbonGroupIncludeReplacement.Caption = "Include";
            this.adxRibbonGroupIncludeReplacement.Controls.Add(this.adxRibbonGroupIncludeReplacementAttachFile);
            this.adxRibbonGroupIncludeReplacement.Controls.Add(this.adxRibbonGroupIncludeReplacementSignatures);
            this.adxRibbonGroupIncludeReplacement.Id = "adxRibbonGroup_8870c261fec747d4ae9f09612d9e296c";
            this.adxRibbonGroupIncludeReplacement.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupIncludeReplacement.InsertBeforeIdMso = "GroupIncludeMainTab";
            this.adxRibbonGroupIncludeReplacement.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            this.adxRibbonGroupIncludeReplacement.Visible = false;

            this.adxRibbonGroupIncludeReplacementAttachFile.Caption = "Attach File";
            this.adxRibbonGroupIncludeReplacementAttachFile.Id = "adxRibbonButton_1d66ab2a53084ec68bc2e2f4f68eb0de";
            this.adxRibbonGroupIncludeReplacementAttachFile.ImageMso = "AttachFile";
            this.adxRibbonGroupIncludeReplacementAttachFile.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupIncludeReplacementAttachFile.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            this.adxRibbonGroupIncludeReplacementAttachFile.Size = ADXRibbonXControlSize.Large;
            this.adxRibbonGroupIncludeReplacementAttachFile.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonAttachFile_OnClick);

            this.adxRibbonGroupIncludeBuiltIn.Id = "adxRibbonGroup_774c4162e8d34657aaf5b476b8a1a7b2";
            this.adxRibbonGroupIncludeBuiltIn.IdMso = "GroupIncludeMainTab";
            this.adxRibbonGroupIncludeBuiltIn.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupIncludeBuiltIn.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;

            this.imageList32.ImageStream = (ImageListStreamer)resources.GetObject("imageList32.ImageStream");
            this.imageList32.TransparentColor = Color.Transparent;
            this.imageList32.Images.SetKeyName(0, "secure_attach2.png");
            this.imageList32.Images.SetKeyName(1, "paper_plane_32.png");
            this.imageList32.Images.SetKeyName(2, "security_agent.ico");
            this.imageList32.Images.SetKeyName(3, "cabinet_open.ico");
            this.imageList32.Images.SetKeyName(4, "gears.png");
            this.imageList32.Images.SetKeyName(5, "request");

            this.adxRibbonTabSendMsg.Controls.Add(this.adxRibbonGroupIncludeSendMsg);
            this.adxRibbonTabSendMsg.Controls.Add(this.adxRibbonGroupIncludeReplacement);
            this.adxRibbonTabSendMsg.Controls.Add(this.adxRibbonGroupIncludeBuiltIn);
            this.adxRibbonTabSendMsg.Id = "TabNewMailMessage_73117ecdf1c34da5829f8bc7a17b75d2";
            this.adxRibbonTabSendMsg.IdMso = "TabNewMailMessage";
            this.adxRibbonTabSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.btnSecureAttachSplit);
            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.adxRibbonGalleryAutoUploadSelectorSendMsg);
            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.adxRibbonBoxTabSendMsgTop);
            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.adxRibbonGallerySecuritySelectorSendMsg);
            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.adxRibbonBoxTabSendMsgBottom);
            this.adxRibbonGroupIncludeSendMsg.Controls.Add(this.adxRibbonSetupLauncher);
            this.adxRibbonGroupIncludeSendMsg.Id = "SelveNor_SendMessage_Group";
            this.adxRibbonGroupIncludeSendMsg.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupIncludeSendMsg.InsertAfterIdMso = "GroupInclude";
            this.adxRibbonGroupIncludeSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.btnSecureAttachSplit.Controls.Add(this.btnSecureAttachSplitMenu);
            this.btnSecureAttachSplit.Id = "SelveNor_button_Split";
            this.btnSecureAttachSplit.ImageTransparentColor = Color.Transparent;
            this.btnSecureAttachSplit.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureAttachSplit.Size = ADXRibbonXControlSize.Large;

            this.btnSecureAttachSplitMenu.Controls.Add(this.btnSecureAttach);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnSecureAttachFolder);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnSecureAttachAll);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnInsertFileRequest);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnSecureSend);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnSecureResend);
            this.btnSecureAttachSplitMenu.Controls.Add(this.btnButtonSetup);
            this.btnSecureAttachSplitMenu.Id = "SelveNor_button_SplitMenu";
            this.btnSecureAttachSplitMenu.ImageTransparentColor = Color.Transparent;
            this.btnSecureAttachSplitMenu.ItemSize = ADXRibbonXItemSize.Large;
            this.btnSecureAttachSplitMenu.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureAttachSplitMenu.Size = ADXRibbonXControlSize.Large;

            this.btnSecureAttach.Id = "SelveNor_button_OptionAttach";
            this.btnSecureAttach.ImageTransparentColor = Color.Transparent;
            this.btnSecureAttach.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureAttach.Size = ADXRibbonXControlSize.Large;

            this.btnSecureAttachFolder.Id = "SelveNor_button_OptionAttachFolder";
            this.btnSecureAttachFolder.ImageList = this.imageList32;
            this.btnSecureAttachFolder.ImageTransparentColor = Color.Transparent;
            this.btnSecureAttachFolder.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureAttachFolder.Size = ADXRibbonXControlSize.Large;

            this.btnSecureAttachAll.Id = "SelveNor_button_OptionAttachAll";
            this.btnSecureAttachAll.ImageMso = "CopyAttach";
            this.btnSecureAttachAll.ImageTransparentColor = Color.Transparent;
            this.btnSecureAttachAll.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureAttachAll.Size = ADXRibbonXControlSize.Large;

            this.btnInsertFileRequest.Id = "SelveNor_button_OptionFileRequest";
            this.btnInsertFileRequest.ImageTransparentColor = Color.Transparent;
            this.btnInsertFileRequest.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnInsertFileRequest.Size = ADXRibbonXControlSize.Large;

            this.btnSecureSend.Id = "SelveNor_button_OptionPrivateMessage";
            this.btnSecureSend.ImageTransparentColor = Color.Transparent;
            this.btnSecureSend.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureSend.Size = ADXRibbonXControlSize.Large;

            this.btnSecureResend.Id = "SelveNor_button_OptionResend";
            this.btnSecureResend.ImageTransparentColor = Color.Transparent;
            this.btnSecureResend.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnSecureResend.Size = ADXRibbonXControlSize.Large;

            this.btnButtonSetup.Id = "SelveNor_button_OptionSetup2";
            this.btnButtonSetup.ImageTransparentColor = Color.Transparent;
            this.btnButtonSetup.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.btnButtonSetup.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Caption = "Secure Attach All";
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Id = "SelveNor_gallery_AutoUploadSelector";
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault);
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn);
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff);
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Rows = 3;
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.SelectedItemIndex = 0;
            this.adxRibbonGalleryAutoUploadSelectorSendMsg.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.Caption = "Default secure";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.Id = "SelveNor_gallery_AutoUploadSelectorDefault";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.ImageTransparentColor = Color.Transparent;

            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.Caption = "Auto secure all";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.Id = "SelveNor_gallery_AutoUploadSelectorOn";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.ImageTransparentColor = Color.Transparent;

            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.Caption = "No auto secure";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.Id = "SelveNor_gallery_AutoUploadSelectorOff";
            this.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.ImageTransparentColor = Color.Transparent;

            this.adxRibbonBoxTabSendMsgTop.Controls.Add(this.adxRibbonTabSendMsgRequireAuthentication);
            this.adxRibbonBoxTabSendMsgTop.Controls.Add(this.adxRibbonTabSendMsgPrivateMessage);
            this.adxRibbonBoxTabSendMsgTop.Id = "SelveNor_box_OptionsTop";
            this.adxRibbonBoxTabSendMsgTop.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonTabSendMsgRequireAuthentication.Caption = "Require authentication";
            this.adxRibbonTabSendMsgRequireAuthentication.Id = "SelveNor_checkbox_RequireAuthenticationSelector";
            this.adxRibbonTabSendMsgRequireAuthentication.Pressed = true;
            this.adxRibbonTabSendMsgRequireAuthentication.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonTabSendMsgPrivateMessage.Caption = "Private Message";
            this.adxRibbonTabSendMsgPrivateMessage.Id = "SelveNor_checkbox_PrivateMessageSelector";
            this.adxRibbonTabSendMsgPrivateMessage.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonGallerySecuritySelectorSendMsg.Caption = "Only specified recipients and Respective Domain Users";
            this.adxRibbonGallerySecuritySelectorSendMsg.Columns = 2;
            this.adxRibbonGallerySecuritySelectorSendMsg.Id = "SelveNor_gallery_SecuritySelector";
            this.adxRibbonGallerySecuritySelectorSendMsg.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGallerySecuritySelectorSendMsg.Items.Add(this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly);
            this.adxRibbonGallerySecuritySelectorSendMsg.Items.Add(this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal);
            this.adxRibbonGallerySecuritySelectorSendMsg.Items.Add(this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain);
            this.adxRibbonGallerySecuritySelectorSendMsg.Items.Add(this.adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink);
            this.adxRibbonGallerySecuritySelectorSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonGallerySecuritySelectorSendMsg.Rows = 4;
            this.adxRibbonGallerySecuritySelectorSendMsg.SelectedItemIndex = 0;

            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.Caption = "Only Specified Recipients can access";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.Id = "SelveNor_gallery_SecuritySelectorSpecifiedOnly";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.ImageTransparentColor = Color.Transparent;

            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.Caption = "Only Specified Recipients and Local Users";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.Id = "SelveNor_gallery_SecuritySelectorSpecifiedAndLocal";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.ImageTransparentColor = Color.Transparent;

            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.Caption = "Only Specified Recipients and Respective Domain Users";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.Id = "SelveNor_gallery_SecuritySelectorSpecifiedAndDomainUsers";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.ImageTransparentColor = Color.Transparent;

            this.adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.Caption = "Anyone (with access to the randomized link) ";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.Id = "SelveNor_gallery_SecuritySelectorAnyone";
            this.adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.ImageTransparentColor = Color.Transparent;

            this.adxRibbonBoxTabSendMsgBottom.Controls.Add(this.adxRibbonTabSendMsgDownloads);
            this.adxRibbonBoxTabSendMsgBottom.Controls.Add(this.adxRibbonTabSendMsgExpires);
            this.adxRibbonBoxTabSendMsgBottom.Id = "SelveNor_box_OptionsBottom";
            this.adxRibbonBoxTabSendMsgBottom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonTabSendMsgDownloads.Caption = "Downloads Available";
            this.adxRibbonTabSendMsgDownloads.Controls.Add(this.adxRibbonTabSendMsgDownloadsCustom);
            this.adxRibbonTabSendMsgDownloads.Id = "SelveNor_dropdown_DownloadsCount";
            this.adxRibbonTabSendMsgDownloads.ImageTransparentColor = Color.Transparent;
            this.adxRibbonTabSendMsgDownloads.Items.Add(this.adxRibbonItem1);
            this.adxRibbonTabSendMsgDownloads.Items.Add(this.adxRibbonItem2);
            this.adxRibbonTabSendMsgDownloads.Items.Add(this.adxRibbonItem3);
            this.adxRibbonTabSendMsgDownloads.Items.Add(this.adxRibbonItem4);
            this.adxRibbonTabSendMsgDownloads.Items.Add(this.adxRibbonItem5);
            this.adxRibbonTabSendMsgDownloads.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonTabSendMsgDownloads.SelectedItemIndex = 0;
            this.adxRibbonTabSendMsgDownloads.SizeString = "99";

            this.adxRibbonTabSendMsgDownloadsCustom.Caption = "(custom)";
            this.adxRibbonTabSendMsgDownloadsCustom.Id = "SelveNor_button_DownloadsAvailableCustom";
            this.adxRibbonTabSendMsgDownloadsCustom.ImageTransparentColor = Color.Transparent;
            this.adxRibbonTabSendMsgDownloadsCustom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonItem1.Caption = "1";
            this.adxRibbonItem1.Id = "SelveNor_dropdown_DownloadsCount1";
            this.adxRibbonItem1.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem2.Caption = "2";
            this.adxRibbonItem2.Id = "SelveNor_dropdown_DownloadsCount2";
            this.adxRibbonItem2.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem3.Caption = "3";
            this.adxRibbonItem3.Id = "SelveNor_dropdown_DownloadsCount3";
            this.adxRibbonItem3.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem4.Caption = "5";
            this.adxRibbonItem4.Id = "SelveNor_dropdown_DownloadsCount5";
            this.adxRibbonItem4.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem5.Caption = "10";
            this.adxRibbonItem5.Id = "SelveNor_dropdown_DownloadsCount10";
            this.adxRibbonItem5.ImageTransparentColor = Color.Transparent;

            this.adxRibbonTabSendMsgExpires.Caption = "Expires";
            this.adxRibbonTabSendMsgExpires.Controls.Add(this.adxRibbonTabSendMsgExpiresCustom);
            this.adxRibbonTabSendMsgExpires.Id = "SelveNor_dropdown_ExpiresIn";
            this.adxRibbonTabSendMsgExpires.ImageTransparentColor = Color.Transparent;
            this.adxRibbonTabSendMsgExpires.Items.Add(this.adxRibbonItem6);
            this.adxRibbonTabSendMsgExpires.Items.Add(this.adxRibbonItem7);
            this.adxRibbonTabSendMsgExpires.Items.Add(this.adxRibbonItem8);
            this.adxRibbonTabSendMsgExpires.Ribbons = ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonTabSendMsgExpires.SelectedItemIndex = 0;
            this.adxRibbonTabSendMsgExpires.SizeString = "15 days";

            this.adxRibbonTabSendMsgExpiresCustom.Caption = "(custom)";
            this.adxRibbonTabSendMsgExpiresCustom.Id = "SelveNor_button_ExpiresCustom";
            this.adxRibbonTabSendMsgExpiresCustom.ImageTransparentColor = Color.Transparent;
            this.adxRibbonTabSendMsgExpiresCustom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonItem6.Caption = "7 days";
            this.adxRibbonItem6.Id = "SelveNor_dropdown_ExpiresIn7";
            this.adxRibbonItem6.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem7.Caption = "15 days";
            this.adxRibbonItem7.Id = "SelveNor_dropdown_ExpiresIn15";
            this.adxRibbonItem7.ImageTransparentColor = Color.Transparent;

            this.adxRibbonItem8.Caption = "30 days";
            this.adxRibbonItem8.Id = "SelveNor_dropdown_ExpiresIn30";
            this.adxRibbonItem8.ImageTransparentColor = Color.Transparent;

            this.adxRibbonSetupLauncher.Id = "SelveNor_compose_OptionSetup";
            this.adxRibbonSetupLauncher.Ribbons = ADXRibbons.msrOutlookMailCompose;

            this.adxRibbonTabInlineResponse.Context = "Context.TabComposeTools";
            this.adxRibbonTabInlineResponse.Controls.Add(this.adxRibbonGroupInlineResponse);
            this.adxRibbonTabInlineResponse.Id = "xTabNewMailMessage_73117ecdf1c34da5829f8bc7a17b75d2";
            this.adxRibbonTabInlineResponse.IdMso = "TabMessage";
            this.adxRibbonTabInlineResponse.Ribbons = ADXRibbons.msrOutlookExplorer;

            this.adxRibbonGroupInlineResponse.Id = "SelveNor_InlineResponse_Group";
            this.adxRibbonGroupInlineResponse.Image = 0;
            this.adxRibbonGroupInlineResponse.ImageList = this.imageList32;
            this.adxRibbonGroupInlineResponse.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupInlineResponse.InsertAfterIdMso = "GroupIncludeMainTab";
            this.adxRibbonGroupInlineResponse.Ribbons = ADXRibbons.msrOutlookExplorer;

            this.adxRibbonTabMeetings.Caption = "SELVENOR";
            this.adxRibbonTabMeetings.Controls.Add(this.adxRibbonGroupMeeting);
            this.adxRibbonTabMeetings.Id = "TabAppointment_73117ecdf1c34da5829f8bc7a17b75d2";
            this.adxRibbonTabMeetings.InsertAfterIdMso = "TabInsert";
            this.adxRibbonTabMeetings.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;

            this.adxRibbonGroupMeeting.Id = "SelveNor_SendMeeting_Group";
            this.adxRibbonGroupMeeting.ImageTransparentColor = Color.Transparent;
            this.adxRibbonGroupMeeting.Ribbons = (ADXRibbons)63895502872L;

            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxRibbonButtonAppointmentAttach);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxRibbonButtonAppointmentFolder);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxRibbonButtonAppointmentAttachAll);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxMeetingInsertFileRequest);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxRibbonButtonAppointmentSecureSend);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxRibbonButtonAppointmentResend);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(this.adxMeetingSetup);
            this.adxRibbonSplitButtonMenuAppointmentAttach.Id = "SelveNor_button_appt_SplitMenu";
            this.adxRibbonSplitButtonMenuAppointmentAttach.ImageTransparentColor = Color.Transparent;
            this.adxRibbonSplitButtonMenuAppointmentAttach.ItemSize = ADXRibbonXItemSize.Large;
            this.adxRibbonSplitButtonMenuAppointmentAttach.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonSplitButtonMenuAppointmentAttach.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonButtonAppointmentAttach.Id = "SelveNor_button_appt_OptionAttach";
            this.adxRibbonButtonAppointmentAttach.Image = 0;
            this.adxRibbonButtonAppointmentAttach.ImageList = this.imageList32;
            this.adxRibbonButtonAppointmentAttach.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonAppointmentAttach.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonButtonAppointmentAttach.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonButtonAppointmentFolder.Id = "SelveNor_button_appt_OptionAttachFolder";
            this.adxRibbonButtonAppointmentFolder.Image = 1;
            this.adxRibbonButtonAppointmentFolder.ImageList = this.imageList32;
            this.adxRibbonButtonAppointmentFolder.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonAppointmentFolder.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonButtonAppointmentFolder.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonButtonAppointmentAttachAll.Id = "SelveNor_button_appt_OptionAttachAll";
            this.adxRibbonButtonAppointmentAttachAll.ImageMso = "CopyAttach";
            this.adxRibbonButtonAppointmentAttachAll.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonAppointmentAttachAll.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonButtonAppointmentAttachAll.Size = ADXRibbonXControlSize.Large;

            this.adxMeetingInsertFileRequest.Id = "SelveNor_button_appt_OptionFileRequest";
            this.adxMeetingInsertFileRequest.Image = 5;
            this.adxMeetingInsertFileRequest.ImageList = this.imageList32;
            this.adxMeetingInsertFileRequest.ImageTransparentColor = Color.Transparent;
            this.adxMeetingInsertFileRequest.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxMeetingInsertFileRequest.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonButtonAppointmentSecureSend.Id = "SelveNor_button_appt_OptionPrivateMessage";
            this.adxRibbonButtonAppointmentSecureSend.Image = 2;
            this.adxRibbonButtonAppointmentSecureSend.ImageList = this.imageList32;
            this.adxRibbonButtonAppointmentSecureSend.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonAppointmentSecureSend.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonButtonAppointmentSecureSend.Size = ADXRibbonXControlSize.Large;

            this.adxRibbonButtonAppointmentResend.Id = "SelveNor_button_appt_OptionResend";
            this.adxRibbonButtonAppointmentResend.Image = 3;
            this.adxRibbonButtonAppointmentResend.ImageList = this.imageList32;
            this.adxRibbonButtonAppointmentResend.ImageTransparentColor = Color.Transparent;
            this.adxRibbonButtonAppointmentResend.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxRibbonButtonAppointmentResend.Size = ADXRibbonXControlSize.Large;

            this.adxMeetingSetup.Id = "SelveNor_button_meeting_OptionSetup2";
            this.adxMeetingSetup.Image = 4;
            this.adxMeetingSetup.ImageList = this.imageList32;
            this.adxMeetingSetup.ImageTransparentColor = Color.Transparent;
            this.adxMeetingSetup.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.adxMeetingSetup.Size = ADXRibbonXControlSize.Large;

            this.adxOutlookAppEvents.ItemSend += new ADXOlItemSend_EventHandler(this.adxOutlookAppEvents_ItemSend);
            this.adxOutlookAppEvents.Quit += new EventHandler(this.adxOutlookAppEvents_Quit);
            this.adxOutlookAppEvents.NewInspector += new ADXOlInspector_EventHandler(this.adxOutlookAppEvents_NewInspector);
            this.adxOutlookAppEvents.InspectorActivate += new ADXOlInspector_EventHandler(this.adxOutlookAppEvents_InspectorActivate);
            this.adxOutlookAppEvents.InspectorClose += new ADXOlInspector_EventHandler(this.adxOutlookAppEvents_InspectorClose);
            this.adxOutlookAppEvents.ExplorerActivate += new ADXOlExplorer_EventHandler(this.adxOutlookAppEvents_ExplorerActivate);
            this.adxOutlookAppEvents.AutoDiscoverComplete += new EventHandler(this.adxOutlookAppEvents_AutoDiscoverComplete);
            this.adxOutlookAppEvents.SyncEnd += new ADXOlSyncObjectEnd_EventHandler(this.adxOutlookAppEvents_SyncEnd);
            this.adxOutlookAppEvents.ExplorerInlineResponseEx += new ADXOlExplorerInlineResponseEx_EventHandler(this.adxOutlookAppEvents_ExplorerInlineResponseEx);
            this.adxOutlookAppEvents.ExplorerInlineResponseCloseEx += new ADXOlExplorerInlineResponseCloseEx_EventHandler(this.adxOutlookAppEvents_ExplorerInlineResponseCloseEx);

            this.ribbonCommandBrowseToAttach.Id = "adxRibbonCommand_a7dda6f1d6d844688cfb60cd952687ffXX";
            this.ribbonCommandBrowseToAttach.IdMso = "BrowseToAttach";
            this.ribbonCommandBrowseToAttach.Ribbons = ADXRibbons.msrOutlookExplorer | ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.ribbonCommandBrowseToAttach.OnAction += new ADXRibbonCommand_EventHandler(this.ribbonCommandAttach_OnAction);

            this.ribbonCommandAttach.Id = "adxRibbonCommand_a7dda6f1d6d844688cfb60cd952687ff";
            this.ribbonCommandAttach.IdMso = "AttachFile";
            this.ribbonCommandAttach.Ribbons = ADXRibbons.msrOutlookExplorer | ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            this.ribbonCommandAttach.OnAction += new ADXRibbonCommand_EventHandler(this.ribbonCommandAttach_OnAction);

            this.adxKeyboardShortcutPasteShiftIns.ShortcutText = "Shift+INSERT";
            this.adxKeyboardShortcutPasteShiftIns.Action += new ADXAction_EventHandler(this.adxKeyboardShortcutPasteShiftIns_Action);

            this.adxKeyboardShortcutPasteCtrlV.ShortcutText = "Ctrl+V";
            this.adxKeyboardShortcutPasteCtrlV.Action += new ADXAction_EventHandler(this.adxKeyboardShortcutPasteCtrlV_Action);

            this.adxRibbonCommandPaste.Id = "adxRibbonCommand_26cace815bfa466a842fd4631183426d";
            this.adxRibbonCommandPaste.IdMso = "Paste";
            this.adxRibbonCommandPaste.Ribbons = ADXRibbons.msrOutlookExplorer | ADXRibbons.msrOutlookResponseCompose | ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            this.adxRibbonCommandPaste.OnAction += new ADXRibbonCommand_EventHandler(this.adxRibbonCommandPaste_OnAction);

            this.AddinName = "SelveNor Outlook Plugin 2019";
            this.Description = "SelveNor plugin for Microsoft Outlook, version 2019";
            this.DisplayAlerts = false;
            this.HandleShortcuts = true;
            this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
            this.UnmanagedHooks = true;
            this.AddinInitialize += new ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.AddinStartupComplete += new ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinFinalize += new ADXEvents_EventHandler(this.AddinModule_AddinFinalize);
            this.AddinBeginShutdown += new ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
            this.OnError += new ADXError_EventHandler(this.AddinModule_OnError);
            this.OnRibbonBeforeCreate += new ADXRibbonBeforeCreate_EventHandler(this.AddinModule_OnRibbonBeforeCreate);
            this.OnRibbonBeforeLoad += new ADXRibbonBeforeLoad_EventHandler(this.AddinModule_OnRibbonBeforeLoad);
            this.OnRibbonLoaded += new ADXRibbonLoaded_EventHandler(this.AddinModule_OnRibbonLoaded);
        }

        /// <summary>
        /// Static wrappers around ClassFactory, plus an instance that runs the one-time startup
        /// sequence for a given module.
        /// </summary>
        private class InitializationHelper
        {
            private readonly AddinModule module;
            /// <summary>
            /// Local copy of the created logic, also pushed into the module's mainLogic field.
            /// </summary>
            private MainLogic? mainLogic;

            public static T CreatePolicy<T>() where T : class => ClassFactory.Instance.CreatePolicy<T>();

            public static void Create<T>(out T value) where T : class => ClassFactory.Create<T>(out value);

            public static void Shutdown() => ClassFactory.Shutdown();

            /// <summary>
            /// Bootstraps the class factory only when no instance exists yet, so repeated calls are
            /// harmless.
            /// </summary>
            public static void DoBootstrapping()
            {
                if (ClassFactory.HasInstance)
                    return;
                ClassFactory.Bootstrap((IClassFactoryBootstrapper)new OutlookPluginBootstrapper());
            }

            /// <summary>
            /// Inverts the send action's result, so true here means "cancel the send". For example,
            /// if ActionProcessSend returns true, this returns false and the item is sent.
            /// </summary>
            public static bool ProcessSend(
              object comItem,
              IOutlookWindowContext windowContext)
            {
                return !ClassFactory.Instance.CreatePolicy<ActionProcessSend>().ProcessSend(comItem, windowContext);
            }

            public InitializationHelper(AddinModule module) => this.module = module;

            /// <summary>
            /// The loader is registered as a disposable service first. Path registration happens
            /// only when the host is Outlook. Path registration and host startup are wrapped
            /// separately, so a failed registration does not stop the host from being created and
            /// opened. ConnectUploader is called after both either way.
            /// </summary>
            private void LoadWcfService()
            {
                OutlookHostServiceLoader wcfServiceLoader = new OutlookHostServiceLoader();
                Utils.RegisterDisposableService((IDisposable)wcfServiceLoader);
                if (ADXOfficeHostApp.ohaOutlook == this.module.HostType)
                    Utils.ExecuteAndLogError((Action)(() => wcfServiceLoader.RegisterPathToHostApplication()));
                Utils.ExecuteAndLogError((Action)(() =>
                {
                    wcfServiceLoader.CreateHost(new OutlookHostService(this.mainLogic));
                    wcfServiceLoader.Open();
                }));
                this.mainLogic.ConnectUploader();
            }

            /// <summary>
            /// Shows the error to the user and then rethrows, so callers still see the failure.
            /// </summary>
            public void RunInitialization()
            {
                try
                {
                    this.RunInitializationInner();
                }
                catch (Exception ex)
                {
                    InitializationHelper.ShowInitializationError(ex);
                    throw;
                }
            }

            /// <summary>
            /// Finding the trace folder is best effort. It uses the tracing module's folder, or the
            /// first default path if that is empty. Any failure leaves it null, and the message
            /// then shows no usable folder.
            /// </summary>
            private static void ShowInitializationError(Exception ex)
            {
                string traceFolder = (string)null;
                try
                {
                    traceFolder = InitializationHelper.CreatePolicy<ITracingModule>().CoreTraceFolder;
                }
                catch
                {
                }
                try
                {
                    if (string.IsNullOrEmpty(traceFolder))
                        traceFolder = DefaultTracingModule.TryPaths.First<string>();
                }
                catch
                {
                }
                MessageBox.Show(Utils.Format(AddinResources.FailedToInitialize, new object[] { AddinResources.AddinName, ex.Message, traceFolder }), AddinResources.AddinName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                try
                {
                    if (string.IsNullOrEmpty(traceFolder))
                        return;
                    // Starting a folder path asks the shell to open it; the returned Process is
                    // disposed at once. Any failure is ignored.
                    using (Process.Start(traceFolder))
                    {
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// The order matters. mainLogic is published to the module first, the WCF service needs
            /// mainLogic, and the ribbon structure must exist before ribbonCommandsHandler is used.
            /// </summary>
            private void RunInitializationInner()
            {
                InitializationHelper.DoBootstrapping();
                ClassFactory.Create<MainLogic>(out this.mainLogic, true);
                this.module.mainLogic = this.mainLogic;
                ConfigurableRibbonHandler ribbonHandler;
                ClassFactory.Create<ConfigurableRibbonHandler>(out ribbonHandler, true);
                this.module.ribbonHelper = ribbonHandler;
                // mainLogic and its ActionServices are registered with the factory under several
                // interfaces, so that policies created later resolve these same instances.
                ClassFactory.Instance.Register<IRibbonStructureLogic>((IRibbonStructureLogic)this.mainLogic);
                ClassFactory.Instance.Register<IRibbonRefreshController>((IRibbonRefreshController)this.mainLogic.ActionServices);
                ClassFactory.Instance.Register<ActionServices>(this.mainLogic.ActionServices);
                ClassFactory.Instance.Register<ActiveItemProcessing.ActiveItemProcessor>(this.mainLogic.ActionServices.ActiveItemProcessor);
                this.LoadWcfService();
                ribbonHandler.RibbonTabInlineResponse = this.module.adxRibbonTabInlineResponse;
                ribbonHandler.RibbonTabMeetings = this.module.adxRibbonTabMeetings;
                ribbonHandler.RibbonTabSendMessage = this.module.adxRibbonTabSendMsg;
                // Unsubscribed again in OnFinalize.
                this.mainLogic.RibbonRelevantPreferencesUpdated += new EventHandler(this.module.MainLogic_RibbonRelevantPreferencesUpdated);
                this.module.GetContainer().Add((IComponent)this.mainLogic);
                Utils.EnvironmentInfo = (IEnvironmentInformation)new OutlookEnvironmentInformation(this.module);
                HostInfo hostInfo = new HostInfo();
                hostInfo.InlineResponseSupported = 15 <= this.module.HostMajorVersion;
                // Only the major version is carried, so a host major version of 16 becomes Version
                // 16.0.
                hostInfo.HostVersion = new Version(this.module.HostMajorVersion, 0);
                // Window-handle lookups go back through the module and the active Outlook window.
                hostInfo.GetWindowHandleDelegate = new Func<object, IntPtr>(this.module.GetOutlookWindowHandle);
                hostInfo.GetActiveWindowHandleDelegate = new Func<IntPtr>(this.GetActiveWindowHandle);
                ClassFactory.Instance.Register<IHostInfo>((IHostInfo)hostInfo);
                this.mainLogic.ActionServices.HostInfo = hostInfo;
                ClassFactory.Instance.Register<IWindowResolver>((IWindowResolver)new WindowResolver(hostInfo));
                this.EnsureDragDropHandler();
                this.ApplyModulePolicies();
                // Reading the property builds the ribbon structure, and with it
                // ribbonCommandsHandler, which the line after next requires.
                this.module.RibbonStructureHandler.RibbonStructureLogic = this.mainLogic;
                ribbonHandler.OutlookRibbonVersion = this.module.HostMajorVersion;
                this.module.ribbonCommandsHandler.RibbonHelper = ribbonHandler;
                // After each settings save, resources are reapplied with force and visibility
                // only, so captions and the module name are not reset.
                this.mainLogic.SettingsProvider.Saved += (EventHandler)((s, a) => this.module.ApplyResourcesInner(false, true, true));
            }

            /// <summary>
            /// Created once per module. NoInterceptDragDrop wins over everything else. Otherwise a
            /// host major version below 16 selects Legacy; for example 15 gives Legacy and 16 gives
            /// Outlook2019.
            /// </summary>
            private void EnsureDragDropHandler()
            {
                if (this.module.dragDropHandler != null)
                    return;
                DragDropHandlerServices services = new DragDropHandlerServices();
                services.MainLogic = this.mainLogic;
                services.MainModule = this.module;
                DragDropHookMode hookMode;
                if (this.mainLogic.SettingsProvider.CurrentSettings.NoInterceptDragDrop)
                    hookMode = DragDropHookMode.None;
                else if (16 > this.module.HostMajorVersion)
                    hookMode = DragDropHookMode.Legacy;
                else
                    hookMode = DragDropHookMode.Outlook2019;
                this.module.dragDropHandler = new DragDropHandler(this.module.OutlookApp, services, hookMode);
                ClassFactory.Instance.Register<IWindowInfoService>((IWindowInfoService)this.module.dragDropHandler);
            }

            /// <summary>
            /// A missing DisableOutlookEvents policy reads as false and leaves the Outlook event
            /// hooks enabled. When it is true, the whole adxOutlookAppEvents component is disabled.
            /// </summary>
            private void ApplyModulePolicies()
            {
                if (!SettingsHelper.GetBoolPolicySetting(this.mainLogic.SettingsProvider.CurrentSettings, "DisableOutlookEvents").GetValueOrDefault(false))
                    return;
                Utils.TraceInformation("Handling of Outlook events disabled due to policy 'DisableOutlookEvents'");
                this.module.adxOutlookAppEvents.Enabled = false;
            }

            /// <summary>
            /// Returns null instead of throwing when the active window cannot be read.
            /// </summary>
            private object GetActiveComWindow()
            {
                return Utils.ExecuteAndLogError<object>((Func<object>)(() => this.module.OutlookApp.ActiveWindow()), (object)null);
            }

            /// <summary>
            /// Returns IntPtr.Zero when there is no active window; the wrapper is disposed either
            /// way.
            /// </summary>
            private IntPtr GetActiveWindowHandle()
            {
                using (ComItemWrapper activeWindow = new ComItemWrapper(this.GetActiveComWindow()))
                {
                    if (activeWindow.HasValue)
                        return this.module.GetOutlookWindowHandle(activeWindow.ComItem);
                }
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Pushes localized, branded and policy-dependent text, glyphs and visibility into the
        /// module's ribbon controls.
        /// </summary>
        private class ApplyResourceHandler
        {
            private readonly AddinModule module;

            public ApplyResourceHandler(AddinModule module) => this.module = module;

            public void ApplyResourcesInnerHandler(bool reloadAfterAction, bool visibilityOnly)
            {
                // The UI culture is set before any caption is resolved, so the resources come from
                // the current language.
                InitializationHelper.CreatePolicy<ISettingsLoader>().SetUiCulture();
                this.module.mainLogic.RestoreCurrentUICulture();
                UpdateRibbonResourceWorker worker = InitializationHelper.CreatePolicy<UpdateRibbonResourceWorker>();
                worker.VisibilityOnly = visibilityOnly;
                worker.ReloadAfterAction = reloadAfterAction;
                UpdateRibbonResourceWorkerProxy proxy = new UpdateRibbonResourceWorkerProxy();
                proxy.Worker = worker;
                proxy.RibbonStructureHandler = this.module.RibbonStructureHandler;
                proxy.ApplyMappedSecurityOptionResources();
                proxy.ApplyResources(this.module.adxRibbonGroupIncludeSendMsg);
                proxy.ApplyResources(this.module.adxRibbonSetupLauncher);
                // The add-in name and description change only on a full update, not on
                // visibility-only updates.
                if (!worker.VisibilityOnly)
                {
                    this.module.AddinName = AddinResources.AddinName;
                    this.module.Description = worker.ApplyBranding(AddinResources.AddinDescription);
                }
                proxy.ApplyResources(this.module.adxMeetingSetup, JaldeTroUiCommand.ScheduleSettings);
                proxy.ApplyResources(this.module.btnSecureAttach, JaldeTroUiCommand.SendAttach);
                proxy.ApplyResources(this.module.btnSecureAttachFolder, JaldeTroUiCommand.SendTreeSelection);
                proxy.ApplyResources(this.module.btnSecureAttachAll, JaldeTroUiCommand.SendMessageAttachmentSelection);
                proxy.ApplyResources(this.module.btnSecureSend, JaldeTroUiCommand.SendSecure);
                proxy.ApplyResources(this.module.btnSecureResend, JaldeTroUiCommand.SendPrevious);
                proxy.ApplyResources(this.module.btnButtonSetup, JaldeTroUiCommand.ScheduleSettings);
                proxy.ApplyResources(this.module.btnInsertFileRequest, JaldeTroUiCommand.ShowFileRequests);
                proxy.ApplyResources(this.module.adxMeetingInsertFileRequest, JaldeTroUiCommand.ShowFileRequests);
                proxy.ApplyResources(this.module.adxRibbonButtonAppointmentAttach, JaldeTroUiCommand.SendAttach);
                proxy.ApplyResources(this.module.adxRibbonButtonAppointmentFolder, JaldeTroUiCommand.SendTreeSelection);
                proxy.ApplyResources(this.module.adxRibbonButtonAppointmentAttachAll, JaldeTroUiCommand.SendMessageAttachmentSelection);
                proxy.ApplyResources(this.module.adxRibbonButtonAppointmentSecureSend, JaldeTroUiCommand.SendSecure);
                proxy.ApplyResources(this.module.adxRibbonButtonAppointmentResend, JaldeTroUiCommand.SendPrevious);
                proxy.ApplyResources(this.module.btnSecureAttachSplit);
                proxy.ApplyResources(this.module.btnSecureAttachSplitMenu);
                proxy.ApplyResources(this.module.adxRibbonSplitButtonMenuAppointmentAttach);
                // The security gallery is updated together with the Require authentication
                // checkbox.
                proxy.ApplyResourcesToSecuritySelector(this.module.adxRibbonGallerySecuritySelectorSendMsg, (ADXRibbonCheckBox)this.module.adxRibbonTabSendMsgRequireAuthentication);
                proxy.ApplyResourcesToAutoUploadSelector(this.module.adxRibbonGalleryAutoUploadSelectorSendMsg);
                proxy.Worker.ApplyResources(this.module.adxRibbonTabSendMsgPrivateMessage, SelveNorCheckboxType.PrivateMessage);
                proxy.Worker.ApplyResources(this.module.adxRibbonTabSendMsgDownloads, SelveNorDropDownType.DownloadSelector);
                proxy.Worker.ApplyResources(this.module.adxRibbonTabSendMsgExpires, SelveNorDropDownType.ExpirySelector);
                SharedSettings currentSettings1 = this.module.mainLogic.SettingsProvider.CurrentSettings;
                // A missing policy reads as false, which keeps the built-in Include group.
                bool replaceIncludeFile = SettingsHelper.GetBoolPolicySetting(currentSettings1, "ReplaceIncludeFile").GetValueOrDefault(false);
                if (replaceIncludeFile)
                {
                    // Looks up the policy setting named ReplaceIncludeFile followed by the key.
                    // For example, "ButtonCaption" reads ReplaceIncludeFileButtonCaption. An empty
                    // value becomes null, so the ?? below falls back to the built-in caption.
                    Func<string, string> ApplyGroupResources = (Func<string, string>)(key =>
                    {
                        string stringPolicySetting = SettingsHelper.GetStringPolicySetting(currentSettings1, "ReplaceIncludeFile" + key);
                        if (string.IsNullOrEmpty(stringPolicySetting))
                            return (string)null;
                        return stringPolicySetting;
                    });
                    this.module.adxRibbonGroupIncludeReplacementAttachFile.Caption = ApplyGroupResources("ButtonCaption") ?? ButtonCaptions.AttachFileCaption;
                    this.module.adxRibbonGroupIncludeReplacementAttachFile.SuperTip = ApplyGroupResources("ButtonSuperTip") ?? ButtonCaptions.AttachFileSuperTip;
                    this.module.adxRibbonGroupIncludeReplacementAttachFile.ScreenTip = ApplyGroupResources("ButtonScreenTip") ?? ButtonCaptions.AttachFileScreenTip;
                    this.module.adxRibbonGroupIncludeReplacement.Caption = ApplyGroupResources("GroupCaption") ?? ButtonCaptions.IncludeGroupCaption;
                }
                // Exactly one of the two Include groups is visible at any time.
                this.module.adxRibbonGroupIncludeReplacement.Visible = replaceIncludeFile;
                this.module.adxRibbonGroupIncludeBuiltIn.Visible = !replaceIncludeFile;
                // The ribbon is reloaded only when the caller asked for it.
                if (!worker.ReloadAfterAction)
                    return;
                this.module.ReloadRibbon();
            }

            /// <summary>
            /// The gallery's own glyph reflects selectedValue, while the three options always show
            /// the default, on and off icons. GetAllCopies covers every copy of each control held
            /// by the ribbon structure.
            /// </summary>
            public void UpdateUploadPreferenceGlyphs(bool? selectedValue)
            {
                UpdateRibbonResourceWorkerProxy proxy = new UpdateRibbonResourceWorkerProxy();
                proxy.RibbonStructureHandler = this.module.RibbonStructureHandler;
                foreach (ADXRibbonGallery xribbonGallery in proxy.GetAllCopies<ADXRibbonGallery>(this.module.adxRibbonGalleryAutoUploadSelectorSendMsg))
                    xribbonGallery.Glyph = this.module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(selectedValue);
                foreach (ADXRibbonItem adxRibbonItem in proxy.GetAllCopies<ADXRibbonItem>((ADXRibbonItem)this.module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault))
                    adxRibbonItem.Glyph = this.module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(new bool?());
                foreach (ADXRibbonItem adxRibbonItem in proxy.GetAllCopies<ADXRibbonItem>((ADXRibbonItem)this.module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn))
                    adxRibbonItem.Glyph = this.module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(new bool?(true));
                foreach (ADXRibbonItem adxRibbonItem in proxy.GetAllCopies<ADXRibbonItem>((ADXRibbonItem)this.module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff))
                    adxRibbonItem.Glyph = this.module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(new bool?(false));
            }
        }

        /// <summary>
        /// Routes Outlook send events and paste requests into the logic, using the active window or
        /// the clicked ribbon control as context.
        /// </summary>
        private class AppEventHandler
        {
            private readonly AddinModule module;

            public AppEventHandler(AddinModule module) => this.module = module;

            /// <summary>
            /// If files were attached (r true), the keystroke is consumed. Otherwise the add-in
            /// first sends WM_PASTE to the item's window. Only when no window or handle is found is
            /// the original key combination replayed. When the clipboard holds no files, the
            /// callback gets a null context, so the keys are always replayed.
            /// </summary>
            public void HandlePaste(string resendCombination)
            {
                bool needResend = false;
                Utils.ExecuteAndLogError((Action)(() => this.OnPaste((IRibbonControl)null, (Action<bool, IOutlookItemContext>)((r, s) =>
                {
                    if (r)
                        return;
                    needResend = true;
                    object comWindow = s?.WindowContext?.ComWindow;
                    if (comWindow == null)
                        return;
                    IntPtr outlookHandle = this.module.GetOutlookWindowHandle(comWindow);
                    if (outlookHandle == IntPtr.Zero)
                        return;
                    int result = NativeMethods.SendMessage(outlookHandle, 770U, IntPtr.Zero, IntPtr.Zero);
                    Utils.TraceInformation(string.Format("{0} for {1} returned {2}", (object)"SendMessage", (object)"WM_PASTE", (object)result));
                    needResend = false;
                }))));
                if (!needResend)
                    return;
                Utils.ExecuteAndLogError((Action)(() => this.SendKeysAndWait(resendCombination)));
            }

            public bool OnItemSend(object item)
            {
                using (OutlookWindowContext activeComWindowContext = this.GetActiveComWindowContext())
                    return AddinModule.InitializationHelper.ProcessSend(item, (IOutlookWindowContext)activeComWindowContext);
            }

            /// <summary>
            /// HandleShortcuts is turned off while the keys are replayed, and restored in finally.
            /// It is not restored when policy 255 disabled all shortcuts.
            /// </summary>
            private void SendKeysAndWait(string resendCombination)
            {
                try
                {
                    this.module.HandleShortcuts = false;
                    SendKeys.SendWait(resendCombination);
                }
                finally
                {
                    if (!this.module.disableAllKeyboardShortcuts)
                        this.module.HandleShortcuts = true;
                }
            }

            /// <summary>
            /// The callback runs exactly once. It runs inside ExecuteInContext when an item was
            /// wrapped, and otherwise with false and a null context. The return value is true only
            /// when files were actually attached.
            /// </summary>
            public bool OnPaste(IRibbonControl? ribbonControl, Action<bool, IOutlookItemContext>? callback)
            {
                AttachFilesHelper handler = this.module.mainLogic.OnPaste();
                if (handler.HasFiles)
                {
                    bool filesAttached = false;
                    if (this.ExecuteInContext(ribbonControl, (Action<IOutlookItemWrapper, IOutlookItemContext>)((wrapper, ctx) =>
                    {
                        filesAttached = handler.RunAttachFiles(wrapper);
                        callback?.Invoke(filesAttached, ctx);
                    })))
                        return filesAttached;
                }
                callback?.Invoke(false, (IOutlookItemContext)null);
                return false;
            }

            /// <summary>
            /// A ribbon control supplies its own context. Without one, the active window context is
            /// created here and disposed afterwards. Returns false, without calling the callback,
            /// when no item can be wrapped. The wrapper is disposed after the callback returns.
            /// </summary>
            private bool ExecuteInContext(
              IRibbonControl? ribbonControl,
              Action<IOutlookItemWrapper, IOutlookItemContext> callback)
            {
                using (OutlookWindowContext outlookWindowContext = ribbonControl == null ? this.GetActiveComWindowContext() : (OutlookWindowContext)null)
                {
                    IOutlookItemContext contextWrapper = ribbonControl != null ? this.module.ribbonCommandsHandler.GetContextWrapper(ribbonControl) : this.module.ribbonCommandsHandler.GetContextWrapper((IOutlookWindowContext)outlookWindowContext);
                    using (IOutlookItemWrapper outlookItemWrapper = this.module.mainLogic.ActionServices.ItemWrapperFactory.WrapFromContext(contextWrapper))
                    {
                        if (outlookItemWrapper != null)
                        {
                            callback(outlookItemWrapper, contextWrapper);
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// A COMException from ActiveWindow is treated as "no active window", and the method
            /// then returns null.
            /// </summary>
            private OutlookWindowContext GetActiveComWindowContext()
            {
                object altWindow = (object)null;
                try
                {
                    altWindow = this.module.OutlookApp.ActiveWindow();
                }
                catch (COMException)
                {
                    altWindow = (object)null;
                }
                if (altWindow != null)
                    return new OutlookWindowContext(altWindow);
                return (OutlookWindowContext)null;
            }
        }
    }
}
