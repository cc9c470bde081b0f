/*
 * Hosts an Outlook add-in module: it builds the add-in's ribbon controls, paste shortcuts and
 * Outlook event subscriptions, and routes each host event to a single MainLogic instance plus
 * helper handlers. Several entry points (AddinInitialize, OnRibbonBeforeCreate,
 * OnRibbonBeforeLoad, OnRibbonLoaded, AddinStartupComplete) all call StartInitializePlugin, and
 * whichever fires first does the one-time setup through the nested InitializationHelper. Ribbon
 * text, images and visibility are pushed from settings and localization through
 * ApplyResourceHandler. Attach, paste and send events are handed to AppEventHandler, which can
 * cancel Outlook's built-in action when the add-in handles it. Shutdown sets the running state,
 * then finalization disposes MainLogic and the ribbon and drag-drop handlers and clears the
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using SelveNor.ActiveItemProcessing;
using SelveNor.DragDropHooks;
using SelveNor.ItemContainers;
using SelveNor.Localization;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using SelveNor.PluginActions;
using SelveNor.Services;
using SelveNor.Services.UiServices;
using SelveNor.Settings;
using stdole;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace SelveNor
{
    /// <summary>
    /// COM registration attributes: the Guid and ProgId give Outlook a fixed identity for loading
    /// this module.
    /// </summary>
    [Guid("71EA86D8-EFD4-44CC-9137-2A27551A03B6")]
    [ProgId("SelveNor_OutlookPluginV3.AddinModule")]
    [ComVisible(true)]
    public class AddinModule : ADXAddinModule
    {
        private RibbonLocalizationHelper ribbonLocalizationHelper;
        /// <summary>
        /// Created once by InitializationHelper.RunInitializationInner; most handlers read it
        /// afterwards, so it is null until the first initialization succeeds and again after
        /// OnFinalize.
        /// </summary>
        private MainLogic mainLogic;
        /// <summary>
        /// Set next to mainLogic during initialization; it rewrites ribbon XML before load and
        /// invalidates the ribbon.
        /// </summary>
        private ConfigurableRibbonHandler ribbonHelper;
        /// <summary>
        /// True only when the DisableKeyboardShortcuts policy equals 0xFF; every later assignment
        /// to HandleShortcuts checks it so that shortcut handling stays off for the whole session.
        /// </summary>
        private bool disableAllKeyboardShortcuts;
        /// <summary>
        /// Created once by EnsureDragDropHandler; the inspector and inline-response events forward
        /// to it, and OnFinalize disposes it.
        /// </summary>
        private DragDropHandler dragDropHandler;
        /// <summary>
        /// Built lazily by CreateRibbonStructure and read through the RibbonStructureHandler
        /// property, which creates it on first access.
        /// </summary>
        private RibbonStructureHandler ribbonStructureHandler;
        /// <summary>
        /// Created inside CreateRibbonStructure; it stays null until the ribbon structure exists,
        /// which is why the click and attach handlers null-check it.
        /// </summary>
        private RibbonCommandsHandler ribbonCommandsHandler;
        /// <summary>
        /// Designer container that owns every ribbon component; GetContainer recreates it if it is
        /// null.
        /// </summary>
        private IContainer components;
        private ImageList imageList32;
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
        private ADXRibbonGroup adxRibbonGroupIncludeReplacement;
        private ADXRibbonButton adxRibbonGroupIncludeReplacementAttachFile;
        private ADXRibbonGroup adxRibbonGroupIncludeBuiltIn;
        private ADXRibbonMenu adxRibbonGroupIncludeReplacementSignatures;

        public AddinModule()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lazily resolves the localization helper from the class factory; the creation runs inside
        /// a bootstrapping scope so the factory exists even when this is reached before the main
        /// initialization.
        /// </summary>
        private RibbonLocalizationHelper RibbonLocalizationHelper
        {
            get
            {
                if (ribbonLocalizationHelper != null)
                {
                    return ribbonLocalizationHelper;
                }

                // DoBootstrapping either bootstraps a new factory or configures the existing one;
                // the returned scope is disposed when the block ends.
                using (InitializationHelper.DoBootstrapping())
                {
                    // Checks the field again inside the scope, so a value set while bootstrapping
                    // is kept rather than replaced.
                    return ribbonLocalizationHelper = ribbonLocalizationHelper ??
                                                      InitializationHelper.CreatePolicy<RibbonLocalizationHelper>();
                }
            }
        }

        /// <summary>
        /// Returns the designer container, creating an empty one on first use so callers such as
        /// OnFinalize and RunInitializationInner always get a non-null container.
        /// </summary>
        public override IContainer GetContainer()
        {
            if (components == null)
            {
                components = new Container();
            }

            return components;
        }

        /// <summary>
        /// Called during COM registration of the assembly; registration is delegated to the base
        /// add-in module.
        /// </summary>
        [ComRegisterFunction]
        private static void AddinRegister(Type t)
        {
            ADXAddinModule.ADXRegister(t);
        }

        /// <summary>
        /// Counterpart of AddinRegister, called during COM unregistration.
        /// </summary>
        [ComUnregisterFunction]
        private static void AddinUnregister(Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        /// <summary>
        /// Null when the base's current instance is not an AddinModule.
        /// </summary>
        public static AddinModule CurrentInstance
        {
            get
            {
                return ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        /// <summary>
        /// Cast of the host object; null when the host is not Outlook.
        /// </summary>
        internal Outlook._Application OutlookApp
        {
            get { return this.HostApplication as Outlook._Application; }
        }

        /// <summary>
        /// Runs when Outlook finishes starting: initialization (errors logged, not thrown),
        /// MainLogic's startup step, a resource pass, then a session helper bound to the Outlook
        /// application and a ribbon invalidation so the ribbon is redrawn with the applied
        /// resources.
        /// </summary>
        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
            Utils.ExecuteAndLogError(StartInitializePlugin);
            mainLogic.OnStartupComplete();
            ApplyResources();
            mainLogic.SessionHelper = new OutlookSessionHelper(OutlookApp);
            ReloadRibbon();
        }

        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            // The second action, calling MainLogic.OnInitialize, is null-conditional so it does
            // nothing when initialization left mainLogic unset.
            Utils.ExecuteAndLogError(StartInitializePlugin, () => { mainLogic?.OnInitialize(); });
        }

        /// <summary>
        /// Click handler of the replacement "Attach File" button; the commands handler shows the
        /// add-in's attach dialog for the control's window.
        /// </summary>
        private void adxRibbonButtonAttachFile_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Utils.ExecuteAndLogError(() => ribbonCommandsHandler.ExecuteUiDialogAttachFile(control));
        }

        /// <summary>
        /// One-time setup guarded by mainLogic being null, so the repeated calls from ribbon and
        /// startup events after the first are no-ops.
        /// </summary>
        private void StartInitializePlugin()
        {
            if (mainLogic == null)
            {
                InitializationHelper initializationHelper = new InitializationHelper(this);
                // RunInitialization stores the new MainLogic on this module, which the lines below
                // depend on.
                initializationHelper.RunInitialization();
                ApplyResourceHandler applyResourceHandler = new ApplyResourceHandler(this);
                // Null selects the default auto-upload icon for the gallery before any user choice
                // is known.
                applyResourceHandler.UpdateUploadPreferenceGlyphs(null);
                // A missing policy value is treated as 0, which leaves all shortcuts enabled.
                int disableKeyboardShortcuts =
                    SettingsHelper.GetIntPolicySetting(mainLogic.SettingsProvider.CurrentSettings,
                                                       "DisableKeyboardShortcuts") ?? 0;
                // Any non-zero value disables both paste shortcuts; exactly 0xFF also turns off
                // the module's shortcut handling entirely and marks it so the activate events do
                // not turn it back on.
                if (disableKeyboardShortcuts != 0)
                {
                    adxKeyboardShortcutPasteCtrlV.Enabled = false;
                    adxKeyboardShortcutPasteShiftIns.Enabled = false;

                    if (disableKeyboardShortcuts == 0xFF)
                    {
                        disableAllKeyboardShortcuts = true;
                        HandleShortcuts = false;
                    }
                }
            }
        }

        /// <summary>
        /// Raised by MainLogic when preferences that affect the ribbon change; sizes are refreshed
        /// before the ribbon is invalidated so the redraw uses them.
        /// </summary>
        private void MainLogic_RibbonRelevantPreferencesUpdated(object sender, EventArgs e)
        {
            UpdateRibbonValues();
            ribbonHelper?.InvalidateRibbon();
        }

        /// <summary>
        /// SizeString is the sample text used to size a drop-down; formatting ExpiresInDays with
        /// 9999 makes the expiry box wide enough for a four-digit day count.
        /// </summary>
        private void UpdateRibbonValues()
        {
            adxRibbonTabSendMsgDownloads.SizeString = RibbonLocalizationHelper.NoLimit;
            adxRibbonTabSendMsgExpires.SizeString = Utils.Format(RibbonLocalizationHelper.ExpiresInDays, 9999);
        }

        /// <summary>
        /// Finalization raised by the add-in host; OnFinalize is null-guarded, so it is harmless if
        /// the Quit handler already ran it.
        /// </summary>
        private void AddinModule_AddinFinalize(object sender, EventArgs e)
        {
            OnFinalize();
        }

        /// <summary>
        /// Does nothing when initialization has not produced a MainLogic.
        /// </summary>
        private void ReloadRibbon()
        {
            mainLogic?.InvalidateRibbon();
        }

        /// <summary>
        /// Lets the ribbon helper rewrite each ribbon's XML before Outlook loads it, initializing
        /// first because the helper is created during initialization.
        /// </summary>
        private void AddinModule_OnRibbonBeforeLoad(object sender, ADXRibbonBeforeLoadEventArgs e)
        {
            Utils.ExecuteAndLogError(() =>
            {
                StartInitializePlugin();

                // Trailing NUL characters are trimmed from a copy used only for logging and for
                // spotting whether the XML changed.
                string xml = e.Xml.TrimEnd('\x0');

                if (Utils.EnvironmentInfo.VerboseLoggingEnabled)
                {
                    Utils.TraceVerbose(e.RibbonId + @" being initialized with " + xml);
                }

                // This ribbon id receives empty XML, so no customization is loaded for it and the
                // helper is skipped.
                if (e.RibbonId == @"Microsoft.Mso.IMLayerUI")
                {
                    e.Xml = @"";
                    return;
                }

                e.Xml = ribbonHelper.HandleRibbonBeforeLoad(e.RibbonId, e.Xml);

                // When the helper reports it, resources are applied with a ribbon reload requested
                // afterwards.
                if (ribbonHelper.NeedApplyResourcesAfterRibbonLoad)
                {
                    ApplyResources(true);
                }

                // The rewritten XML is logged only in verbose mode and only when it differs from
                // the trimmed original.
                if (Utils.EnvironmentInfo.VerboseLoggingEnabled && xml != e.Xml)
                {
                    Utils.TraceVerbose(e.RibbonId + @" is initialized with " + e.Xml);
                }
            });
        }

        private void ApplyResources()
        {
            ApplyResources(false);
        }

        /// <summary>
        /// Both overloads end in ApplyResourcesInner with forceUpdate and visibilityOnly off, so
        /// they only take effect once MainLogic reports the Initialized state.
        /// </summary>
        private void ApplyResources(bool reloadAfterAction)
        {
            ApplyResourcesInner(reloadAfterAction);
        }

        private void ApplyResourcesInner(bool reloadAfterAction, bool forceUpdate = false, bool visibilityOnly = false)
        {
            // The logging wrapper keeps a failure in resource application from reaching the host
            // event that triggered it.
            Utils.ExecuteAndLogError(() => ApplyResourcesInnerHandler(reloadAfterAction, forceUpdate, visibilityOnly));
        }

        /// <summary>
        /// Drop-down sizes are refreshed on every call, but the full resource pass is skipped until
        /// MainLogic is Initialized unless forceUpdate is set, as CreateRibbonStructure and the
        /// settings-saved handler do.
        /// </summary>
        private void ApplyResourcesInnerHandler(bool reloadAfterAction, bool forceUpdate, bool visibilityOnly)
        {
            UpdateRibbonValues();

            if (!forceUpdate && mainLogic.RunningState != RunningState.Initialized)
            {
                return;
            }

            ApplyResourceHandler applyResourceHandler = new ApplyResourceHandler(this);
            applyResourceHandler.ApplyResourcesInnerHandler(reloadAfterAction, visibilityOnly);
        }

        /// <summary>
        /// Image callback for ribbon controls; returns whatever the ribbon helper supplies for the
        /// control id, or null when the commands handler or its helper is not yet set.
        /// </summary>
        public IPictureDisp getImageDirect_Callback(IRibbonControl control)
        {
            return Utils.ExecuteAndLogError(() => ribbonCommandsHandler?.RibbonHelper?.GetCustomPicture(control.Id));
        }

        /// <summary>
        /// After the ribbon UI loads, the helper's invalidate method is registered with the action
        /// services so other code can request a ribbon refresh.
        /// </summary>
        private void AddinModule_OnRibbonLoaded(object sender, IRibbonUI ribbon)
        {
            StartInitializePlugin();
            mainLogic.ActionServices.AddInvalidateRibbonAction(ribbonHelper.InvalidateRibbon);

            if (ribbonHelper.NeedApplyResourcesAfterRibbonLoad)
            {
                ApplyResources();
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            OnBeginShutdown();
        }

        /// <summary>
        /// Marks MainLogic as shutting down before the class factory is shut down, so state checks
        /// elsewhere see the change first.
        /// </summary>
        private void OnBeginShutdown()
        {
            if (mainLogic != null)
            {
                mainLogic.RunningState = RunningState.ShutdownBegun;
            }

            InitializationHelper.Shutdown();
        }

        /// <summary>
        /// Tears down in order: state set to Finalized, event unsubscribed so no callbacks reach a
        /// disposed object, MainLogic disposed and removed from the container it was added to in
        /// RunInitializationInner, then the ribbon and drag-drop handlers disposed; each field is
        /// nulled so a second call does nothing.
        /// </summary>
        private void OnFinalize()
        {
            if (mainLogic != null)
            {
                mainLogic.RunningState = RunningState.Finalized;
                mainLogic.RibbonRelevantPreferencesUpdated -= MainLogic_RibbonRelevantPreferencesUpdated;
                mainLogic.Dispose();
                GetContainer().Remove(mainLogic);
                mainLogic = null;
            }

            ribbonStructureHandler?.Dispose();
            ribbonStructureHandler = null;
            dragDropHandler?.Dispose();
            dragDropHandler = null;
        }

        /// <summary>
        /// When the module is set to wait for Outlook's shutdown, Quit runs both shutdown steps
        /// itself.
        /// </summary>
        private void adxOutlookAppEvents_Quit(object sender, EventArgs e)
        {
            Utils.ExecuteAndTraceVerbose(
                () =>
                {
                    if (this.OutlookShutdownBehavior == OutlookShutdownBehavior.WaitForShutdown)
                    {
                        OnBeginShutdown();
                        OnFinalize();
                    }
                }, $"{nameof(adxOutlookAppEvents_Quit)}, {nameof(OutlookShutdownBehavior)}={OutlookShutdownBehavior}");
        }

        /// <summary>
        /// After Autodiscover completes, MainLogic reapplies its Outlook policy overrides.
        /// </summary>
        private void adxOutlookAppEvents_AutoDiscoverComplete(object sender, EventArgs e)
        {
            Utils.ExecuteAndTraceVerbose(
                () => { mainLogic?.OverrideOutlookPolicies(); }, $"{nameof(adxOutlookAppEvents_AutoDiscoverComplete)}");
        }

        /// <summary>
        /// Same policy reapplication after a synchronization ends.
        /// </summary>
        private void adxOutlookAppEvents_SyncEnd(object sender, object syncObject)
        {
            Utils.ExecuteAndTraceVerbose(
                () => { mainLogic?.OverrideOutlookPolicies(); }, $"{nameof(adxOutlookAppEvents_SyncEnd)}");
        }

        /// <summary>
        /// Decides whether Outlook should send the item; the first action sets Cancel from the
        /// add-in's send processing, and the second, handed to MainLogic's error helper, cancels
        /// the send outright.
        /// </summary>
        private void adxOutlookAppEvents_ItemSend(object sender, ADXOlItemSendEventArgs e)
        {
            AppEventHandler appEventHandler = new AppEventHandler(this);
            mainLogic.ExecuteWithShowErrorAbortRetryIgnore(
                () => { e.Cancel = appEventHandler.OnItemSend(e.Item); }, () => { e.Cancel = true; },
                $"{nameof(adxOutlookAppEvents_ItemSend)}");
        }

        /// <summary>
        /// Inspector windows always get shortcut handling unless the 0xFF policy disabled it.
        /// </summary>
        private void adxOutlookAppEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            if (!disableAllKeyboardShortcuts)
            {
                HandleShortcuts = true;
            }

            Utils.ExecuteAndTraceVerbose(
                () =>
                {
                    mainLogic?.RefreshWindowRibbon(inspector);
                    // Sub-windows are hooked on each activation so drag and drop is intercepted in
                    // the active inspector.
                    dragDropHandler?.HookSubWindows(inspector);
                }, $"{nameof(adxOutlookAppEvents_InspectorActivate)}");
        }

        private void adxOutlookAppEvents_ExplorerActivate(object sender, object explorer)
        {
            Utils.ExecuteAndTraceVerbose(
                () =>
                {
                    if (!disableAllKeyboardShortcuts)
                    {
                        // In the explorer, shortcuts are handled only while an inline response
                        // with a supported item is open.
                        HandleShortcuts = HasSupportedInlineResponse(explorer);
                    }

                    mainLogic?.RefreshWindowRibbon(explorer);
                }, $"{nameof(adxOutlookAppEvents_ExplorerActivate)}");
        }

        /// <summary>
        /// Returns false when there is no active inline response; the COM item is released in the
        /// finally block whether the support check succeeds or throws.
        /// </summary>
        private static bool HasSupportedInlineResponse(object explorer)
        {
            object inlineItem = DragDropHandler.GetActiveInlineResponse(explorer);

            if (inlineItem == null)
            {
                return false;
            }

            try
            {
                return MainLogic.IsItemSupported(inlineItem);
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(inlineItem);
            }
        }

        private void adxOutlookAppEvents_NewInspector(object sender, object inspector, string folderName)
        {
            Utils.ExecuteAndTraceVerbose(() => { dragDropHandler?.OnNewInspector(inspector); },
                                         $"{nameof(adxOutlookAppEvents_NewInspector)}");
        }

        private void adxOutlookAppEvents_InspectorClose(object sender, object inspector, string folderName)
        {
            Utils.ExecuteAndTraceVerbose(
                () =>
                {
                    dragDropHandler?.OnInspectorClose(inspector);
                    // Closes MainLogic's sub-windows tied to this inspector after the drag-drop
                    // handler releases its hooks.
                    mainLogic.CloseSubWindows(inspector, OutlookItemContext.Inspector);
                }, $"{nameof(adxOutlookAppEvents_InspectorClose)}");
        }

        private void adxOutlookAppEvents_ExplorerInlineResponseEx(object sender, object itemObject, object sourceObject)
        {
            if (!disableAllKeyboardShortcuts)
            {
                // Shortcut handling follows whether the newly opened inline response item is
                // supported.
                HandleShortcuts = MainLogic.IsItemSupported(itemObject);
            }

            Utils.ExecuteAndTraceVerbose(
                () => { dragDropHandler?.OnExplorerInlineResponseEx(itemObject, sourceObject); },
                $"{nameof(adxOutlookAppEvents_ExplorerInlineResponseEx)}");
        }

        private void adxOutlookAppEvents_ExplorerInlineResponseCloseEx(object sender, object sourceObject)
        {
            // Closing the inline response always turns shortcut handling off; the next activation
            // event decides again.
            HandleShortcuts = false;

            Utils.ExecuteAndTraceVerbose(
                () =>
                {
                    dragDropHandler?.OnInlineResponseCloseEx(sourceObject);
                    mainLogic.CloseSubWindows(sourceObject, OutlookItemContext.Explorer);
                }, $"{nameof(adxOutlookAppEvents_ExplorerInlineResponseCloseEx)}");
        }

        private void AddinModule_OnRibbonBeforeCreate(object sender, string ribbonId)
        {
            // Runs initialization and builds the ribbon structure before Outlook creates the
            // ribbon, with verbose tracing around both.
            Utils.ExecuteAndTraceVerbose(
                () => Utils.ExecuteAndLogError(StartInitializePlugin, CreateRibbonStructure),
                $"{nameof(AddinModule_OnRibbonBeforeCreate)}");
        }

        /// <summary>
        /// Every read ensures the structure exists, so callers never see a null handler once
        /// MainLogic is available.
        /// </summary>
        private RibbonStructureHandler RibbonStructureHandler
        {
            get
            {
                CreateRibbonStructure();

                return ribbonStructureHandler;
            }
        }

        /// <summary>
        /// Builds the ribbon structure once: the send-message group for inspectors, the
        /// inline-response group for the explorer and the meeting group for inspectors, then the
        /// commands handler and a forced resource pass.
        /// </summary>
        private void CreateRibbonStructure()
        {
            if (ribbonStructureHandler == null)
            {
                // The field is assigned before the forced ApplyResourcesInner below, so the
                // re-entrant read of RibbonStructureHandler during that pass returns this instance
                // instead of building another.
                ribbonStructureHandler = new RibbonStructureHandler(components,
                                                                    RibbonLocalizationHelper,
                                                                    new RibbonMenuSecureOptionIndexConverter(
                                                                        adxRibbonGallerySecuritySelectorSendMsg)
                                                                    {
                                                                        Logic = mainLogic
                                                                    },
                                                                    adxRibbonGroupIncludeSendMsg,
                                                                    OutlookItemContext.Inspector);
                ribbonStructureHandler.AddGroup(adxRibbonGroupInlineResponse, @"inline",
                                                OutlookItemContext.Explorer);
                ribbonStructureHandler.AddGroup(adxRibbonGroupMeeting, @"meeting",
                                                OutlookItemContext.Inspector);

                InitializationHelper.Create(out ribbonCommandsHandler);

                // Inline responses are treated as supported from host major version 15 upward.
                ribbonCommandsHandler.InlineResponseSupported = HostMajorVersion >= 15;
                ribbonStructureHandler.ConfigurableButtonClick += ribbonCommandsHandler.ConfigurableRibbonElement_OnClick;

                // forceUpdate is true because MainLogic may not yet be Initialized while the
                // ribbon is being created.
                ApplyResourcesInner(false, true);

                // When this policy holds a caption, the add-in groups are moved to their own tab
                // with that caption.
                string outlookRibbonTabCaption = SettingsHelper.GetStringPolicySetting(
                    mainLogic.SettingsProvider.CurrentSettings,
                    @"OutlookRibbonTabCaption");

                if (!string.IsNullOrEmpty(outlookRibbonTabCaption))
                {
                    string replacedTabCaption =
                        LocalizationFactory.Instance?.BrandingFilter?.ReplaceBrandingInformation(outlookRibbonTabCaption);

                    // Falls back to the raw policy caption when there is no branding filter or it
                    // returns an empty string.
                    if (string.IsNullOrEmpty(replacedTabCaption))
                    {
                        replacedTabCaption = outlookRibbonTabCaption;
                    }

                    ribbonHelper.MoveGroupsToOwnTab(replacedTabCaption);
                }
            }
        }

        /// <summary>
        /// Shared by the built-in AttachFile and BrowseToAttach commands; the built-in action is
        /// cancelled only when it was not already cancelled, the commands handler exists, MainLogic
        /// allows attachment handling and dialog override, and the add-in dialog reports it handled
        /// the request, checked in that order.
        /// </summary>
        private void ribbonCommandAttach_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            Utils.ExecuteAndLogError(() =>
            {
                if (!e.Cancel && ribbonCommandsHandler != null &&
                    mainLogic.AttachmentHandlingCanBeActivated() &&
                    mainLogic.OverrideAttachFileDialogInUi() &&
                    ribbonCommandsHandler.ExecuteUiDialogAttachFile(control))
                {
                    e.Cancel = true;
                }
            });
        }

        /// <summary>
        /// Access violations raised inside the add-in framework are marked handled; every other
        /// error is left to the default handling.
        /// </summary>
        private void AddinModule_OnError(ADXErrorEventArgs e)
        {
            if (e.ADXError is AccessViolationException)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shift+Insert shortcut; the SendKeys-format combination is replayed if the add-in does
        /// not attach files from the clipboard.
        /// </summary>
        private void adxKeyboardShortcutPasteShiftIns_Action(object sender)
        {
            new AppEventHandler(this).HandlePaste(@"+{INS}");
        }

        /// <summary>
        /// Ctrl+V shortcut, replayed as "^{v}" under the same condition.
        /// </summary>
        private void adxKeyboardShortcutPasteCtrlV_Action(object sender)
        {
            new AppEventHandler(this).HandlePaste("^{v}");
        }

        /// <summary>
        /// Built-in Paste command: when OnPaste attaches clipboard files, the built-in paste is
        /// cancelled so the content is not pasted as well.
        /// </summary>
        private void adxRibbonCommandPaste_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            Utils.ExecuteAndLogError(() =>
            {
                AppEventHandler appEventHandler = new AppEventHandler(this);

                if (appEventHandler.OnPaste(control))
                {
                    e.Cancel = true;
                }
            });
        }

        /// <summary>
        /// Disposing the container disposes every ribbon component created with it in
        /// InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: creates all ribbon tabs, groups, buttons, galleries, drop-downs,
        /// commands and shortcuts in the container, assigns their ids and target ribbons, and
        /// subscribes the Outlook event and lifecycle handlers defined above; HandleShortcuts
        /// starts true and StartInitializePlugin may later switch it off.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddinModule));
            imageList32 = new ImageList(components);
            adxRibbonTabSendMsg = new ADXRibbonTab(components);
            adxRibbonGroupIncludeSendMsg = new ADXRibbonGroup(components);
            btnSecureAttachSplit = new ADXRibbonSplitButton(components);
            btnSecureAttachSplitMenu = new ADXRibbonMenu(components);
            btnSecureAttach = new ADXRibbonButton(components);
            btnSecureAttachFolder = new ADXRibbonButton(components);
            btnSecureAttachAll = new ADXRibbonButton(components);
            btnInsertFileRequest = new ADXRibbonButton(components);
            btnSecureSend = new ADXRibbonButton(components);
            btnSecureResend = new ADXRibbonButton(components);
            btnButtonSetup = new ADXRibbonButton(components);
            adxRibbonGalleryAutoUploadSelectorSendMsg = new ADXRibbonGallery(components);
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault = new ADXRibbonItem(components);
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn = new ADXRibbonItem(components);
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff = new ADXRibbonItem(components);
            adxRibbonBoxTabSendMsgTop = new ADXRibbonBox(components);
            adxRibbonTabSendMsgRequireAuthentication = new ADXRibbonCheckBox(components);
            adxRibbonTabSendMsgPrivateMessage = new ADXRibbonCheckBox(components);
            adxRibbonGallerySecuritySelectorSendMsg = new ADXRibbonGallery(components);
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly = new ADXRibbonItem(components);
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal = new ADXRibbonItem(components);
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain = new ADXRibbonItem(components);
            adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink = new ADXRibbonItem(components);
            adxRibbonBoxTabSendMsgBottom = new ADXRibbonBox(components);
            adxRibbonTabSendMsgDownloads = new ADXRibbonDropDown(components);
            adxRibbonTabSendMsgDownloadsCustom = new ADXRibbonButton(components);
            adxRibbonItem1 = new ADXRibbonItem(components);
            adxRibbonItem2 = new ADXRibbonItem(components);
            adxRibbonItem3 = new ADXRibbonItem(components);
            adxRibbonItem4 = new ADXRibbonItem(components);
            adxRibbonItem5 = new ADXRibbonItem(components);
            adxRibbonTabSendMsgExpires = new ADXRibbonDropDown(components);
            adxRibbonTabSendMsgExpiresCustom = new ADXRibbonButton(components);
            adxRibbonItem6 = new ADXRibbonItem(components);
            adxRibbonItem7 = new ADXRibbonItem(components);
            adxRibbonItem8 = new ADXRibbonItem(components);
            adxRibbonSetupLauncher = new ADXRibbonDialogBoxLauncher(components);
            adxRibbonGroupIncludeReplacement = new ADXRibbonGroup(components);
            adxRibbonGroupIncludeReplacementAttachFile = new ADXRibbonButton(components);
            adxRibbonGroupIncludeReplacementSignatures = new ADXRibbonMenu(components);
            adxRibbonGroupIncludeBuiltIn = new ADXRibbonGroup(components);
            adxRibbonTabInlineResponse = new ADXRibbonTab(components);
            adxRibbonGroupInlineResponse = new ADXRibbonGroup(components);
            adxRibbonTabMeetings = new ADXRibbonTab(components);
            adxRibbonGroupMeeting = new ADXRibbonGroup(components);
            adxRibbonSplitButtonMenuAppointmentAttach = new ADXRibbonMenu(components);
            adxRibbonButtonAppointmentAttach = new ADXRibbonButton(components);
            adxRibbonButtonAppointmentFolder = new ADXRibbonButton(components);
            adxRibbonButtonAppointmentAttachAll = new ADXRibbonButton(components);
            adxMeetingInsertFileRequest = new ADXRibbonButton(components);
            adxRibbonButtonAppointmentSecureSend = new ADXRibbonButton(components);
            adxRibbonButtonAppointmentResend = new ADXRibbonButton(components);
            adxMeetingSetup = new ADXRibbonButton(components);
            adxOutlookAppEvents = new ADXOutlookAppEvents(components);
            ribbonCommandBrowseToAttach = new ADXRibbonCommand(components);
            ribbonCommandAttach = new ADXRibbonCommand(components);
            adxKeyboardShortcutPasteShiftIns = new ADXKeyboardShortcut(components);
            adxKeyboardShortcutPasteCtrlV = new ADXKeyboardShortcut(components);
            adxRibbonCommandPaste = new ADXRibbonCommand(components);

            imageList32.ImageStream = (ImageListStreamer)resources.GetObject("imageList32.ImageStream");
            imageList32.TransparentColor = Color.Transparent;
            imageList32.Images.SetKeyName(0, "secure_attach2.png");
            imageList32.Images.SetKeyName(1, "paper_plane_32.png");
            imageList32.Images.SetKeyName(2, "security_agent.ico");
            imageList32.Images.SetKeyName(3, "cabinet_open.ico");
            imageList32.Images.SetKeyName(4, "gears.png");
            imageList32.Images.SetKeyName(5, "request");

            adxRibbonTabSendMsg.Controls.Add(adxRibbonGroupIncludeSendMsg);
            adxRibbonTabSendMsg.Controls.Add(adxRibbonGroupIncludeReplacement);
            adxRibbonTabSendMsg.Controls.Add(adxRibbonGroupIncludeBuiltIn);
            adxRibbonTabSendMsg.Id = "TabNewMailMessage_73117ecdf1c34da5829f8bc7a17b75d2";
            adxRibbonTabSendMsg.IdMso = "TabNewMailMessage";
            adxRibbonTabSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonGroupIncludeSendMsg.Controls.Add(btnSecureAttachSplit);
            adxRibbonGroupIncludeSendMsg.Controls.Add(adxRibbonGalleryAutoUploadSelectorSendMsg);
            adxRibbonGroupIncludeSendMsg.Controls.Add(adxRibbonBoxTabSendMsgTop);
            adxRibbonGroupIncludeSendMsg.Controls.Add(adxRibbonGallerySecuritySelectorSendMsg);
            adxRibbonGroupIncludeSendMsg.Controls.Add(adxRibbonBoxTabSendMsgBottom);
            adxRibbonGroupIncludeSendMsg.Controls.Add(adxRibbonSetupLauncher);
            adxRibbonGroupIncludeSendMsg.Id = "SelveNor_SendMessage_Group";
            adxRibbonGroupIncludeSendMsg.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupIncludeSendMsg.InsertAfterIdMso = "GroupInclude";
            adxRibbonGroupIncludeSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;

            btnSecureAttachSplit.Controls.Add(btnSecureAttachSplitMenu);
            btnSecureAttachSplit.Id = "SelveNor_button_Split";
            btnSecureAttachSplit.ImageTransparentColor = Color.Transparent;
            btnSecureAttachSplit.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureAttachSplit.Size = ADXRibbonXControlSize.Large;

            btnSecureAttachSplitMenu.Controls.Add(btnSecureAttach);
            btnSecureAttachSplitMenu.Controls.Add(btnSecureAttachFolder);
            btnSecureAttachSplitMenu.Controls.Add(btnSecureAttachAll);
            btnSecureAttachSplitMenu.Controls.Add(btnInsertFileRequest);
            btnSecureAttachSplitMenu.Controls.Add(btnSecureSend);
            btnSecureAttachSplitMenu.Controls.Add(btnSecureResend);
            btnSecureAttachSplitMenu.Controls.Add(btnButtonSetup);
            btnSecureAttachSplitMenu.Id = "SelveNor_button_SplitMenu";
            btnSecureAttachSplitMenu.ImageTransparentColor = Color.Transparent;
            btnSecureAttachSplitMenu.ItemSize = ADXRibbonXItemSize.Large;
            btnSecureAttachSplitMenu.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureAttachSplitMenu.Size = ADXRibbonXControlSize.Large;

            btnSecureAttach.Id = "SelveNor_button_OptionAttach";
            btnSecureAttach.ImageTransparentColor = Color.Transparent;
            btnSecureAttach.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureAttach.Size = ADXRibbonXControlSize.Large;

            btnSecureAttachFolder.Id = "SelveNor_button_OptionAttachFolder";
            btnSecureAttachFolder.ImageList = imageList32;
            btnSecureAttachFolder.ImageTransparentColor = Color.Transparent;
            btnSecureAttachFolder.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureAttachFolder.Size = ADXRibbonXControlSize.Large;

            btnSecureAttachAll.Id = "SelveNor_button_OptionAttachAll";
            btnSecureAttachAll.ImageMso = "CopyAttach";
            btnSecureAttachAll.ImageTransparentColor = Color.Transparent;
            btnSecureAttachAll.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureAttachAll.Size = ADXRibbonXControlSize.Large;

            btnInsertFileRequest.Id = "SelveNor_button_OptionFileRequest";
            btnInsertFileRequest.ImageTransparentColor = Color.Transparent;
            btnInsertFileRequest.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnInsertFileRequest.Size = ADXRibbonXControlSize.Large;

            btnSecureSend.Id = "SelveNor_button_OptionPrivateMessage";
            btnSecureSend.ImageTransparentColor = Color.Transparent;
            btnSecureSend.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureSend.Size = ADXRibbonXControlSize.Large;

            btnSecureResend.Id = "SelveNor_button_OptionResend";
            btnSecureResend.ImageTransparentColor = Color.Transparent;
            btnSecureResend.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnSecureResend.Size = ADXRibbonXControlSize.Large;

            btnButtonSetup.Id = "SelveNor_button_OptionSetup2";
            btnButtonSetup.ImageTransparentColor = Color.Transparent;
            btnButtonSetup.Ribbons = ADXRibbons.msrOutlookMailCompose;
            btnButtonSetup.Size = ADXRibbonXControlSize.Large;

            adxRibbonGalleryAutoUploadSelectorSendMsg.Caption = "Secure Attach All";
            adxRibbonGalleryAutoUploadSelectorSendMsg.Id = "SelveNor_gallery_AutoUploadSelector";
            adxRibbonGalleryAutoUploadSelectorSendMsg.ImageTransparentColor = Color.Transparent;
            adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault);
            adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn);
            adxRibbonGalleryAutoUploadSelectorSendMsg.Items.Add(adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff);
            adxRibbonGalleryAutoUploadSelectorSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;
            adxRibbonGalleryAutoUploadSelectorSendMsg.Rows = 3;
            adxRibbonGalleryAutoUploadSelectorSendMsg.SelectedItemIndex = 0;
            adxRibbonGalleryAutoUploadSelectorSendMsg.Size = ADXRibbonXControlSize.Large;

            adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.Caption = "Default secure";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.Id = "SelveNor_gallery_AutoUploadSelectorDefault";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault.ImageTransparentColor = Color.Transparent;

            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.Caption = "Auto secure all";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.Id = "SelveNor_gallery_AutoUploadSelectorOn";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn.ImageTransparentColor = Color.Transparent;

            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.Caption = "No auto secure";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.Id = "SelveNor_gallery_AutoUploadSelectorOff";
            adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff.ImageTransparentColor = Color.Transparent;

            adxRibbonBoxTabSendMsgTop.Controls.Add(adxRibbonTabSendMsgRequireAuthentication);
            adxRibbonBoxTabSendMsgTop.Controls.Add(adxRibbonTabSendMsgPrivateMessage);
            adxRibbonBoxTabSendMsgTop.Id = "SelveNor_box_OptionsTop";
            adxRibbonBoxTabSendMsgTop.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonTabSendMsgRequireAuthentication.Caption = "Require authentication";
            adxRibbonTabSendMsgRequireAuthentication.Id = "SelveNor_checkbox_RequireAuthenticationSelector";
            adxRibbonTabSendMsgRequireAuthentication.Pressed = true;
            adxRibbonTabSendMsgRequireAuthentication.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonTabSendMsgPrivateMessage.Caption = "Private Message";
            adxRibbonTabSendMsgPrivateMessage.Id = "SelveNor_checkbox_PrivateMessageSelector";
            adxRibbonTabSendMsgPrivateMessage.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonGallerySecuritySelectorSendMsg.Caption = "Only specified recipients and Respective Domain Users";
            adxRibbonGallerySecuritySelectorSendMsg.Columns = 2;
            adxRibbonGallerySecuritySelectorSendMsg.Id = "SelveNor_gallery_SecuritySelector";
            adxRibbonGallerySecuritySelectorSendMsg.ImageTransparentColor = Color.Transparent;
            adxRibbonGallerySecuritySelectorSendMsg.Items.Add(adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly);
            adxRibbonGallerySecuritySelectorSendMsg.Items.Add(adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal);
            adxRibbonGallerySecuritySelectorSendMsg.Items.Add(adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain);
            adxRibbonGallerySecuritySelectorSendMsg.Items.Add(adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink);
            adxRibbonGallerySecuritySelectorSendMsg.Ribbons = ADXRibbons.msrOutlookMailCompose;
            adxRibbonGallerySecuritySelectorSendMsg.Rows = 4;
            adxRibbonGallerySecuritySelectorSendMsg.SelectedItemIndex = 0;

            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.Caption = "Only Specified Recipients can access";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.Id = "SelveNor_gallery_SecuritySelectorSpecifiedOnly";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedOnly.ImageTransparentColor = Color.Transparent;

            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.Caption = "Only Specified Recipients and Local Users";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.Id = "SelveNor_gallery_SecuritySelectorSpecifiedAndLocal";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndLocal.ImageTransparentColor = Color.Transparent;

            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.Caption = "Only Specified Recipients and Respective Domain Users";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.Id = "SelveNor_gallery_SecuritySelectorSpecifiedAndDomainUsers";
            adxRibbonGallerySecuritySelectorSendMsgOptionSpecifiedAndDomain.ImageTransparentColor = Color.Transparent;

            adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.Caption = "Anyone (with access to the randomized link) ";
            adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.Id = "SelveNor_gallery_SecuritySelectorAnyone";
            adxRibbonGallerySecuritySelectorSendMsgOptionAnyoneWithLink.ImageTransparentColor = Color.Transparent;

            adxRibbonBoxTabSendMsgBottom.Controls.Add(adxRibbonTabSendMsgDownloads);
            adxRibbonBoxTabSendMsgBottom.Controls.Add(adxRibbonTabSendMsgExpires);
            adxRibbonBoxTabSendMsgBottom.Id = "SelveNor_box_OptionsBottom";
            adxRibbonBoxTabSendMsgBottom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonTabSendMsgDownloads.Caption = "Downloads Available";
            adxRibbonTabSendMsgDownloads.Controls.Add(adxRibbonTabSendMsgDownloadsCustom);
            adxRibbonTabSendMsgDownloads.Id = "SelveNor_dropdown_DownloadsCount";
            adxRibbonTabSendMsgDownloads.ImageTransparentColor = Color.Transparent;
            adxRibbonTabSendMsgDownloads.Items.Add(adxRibbonItem1);
            adxRibbonTabSendMsgDownloads.Items.Add(adxRibbonItem2);
            adxRibbonTabSendMsgDownloads.Items.Add(adxRibbonItem3);
            adxRibbonTabSendMsgDownloads.Items.Add(adxRibbonItem4);
            adxRibbonTabSendMsgDownloads.Items.Add(adxRibbonItem5);
            adxRibbonTabSendMsgDownloads.Ribbons = ADXRibbons.msrOutlookMailCompose;
            adxRibbonTabSendMsgDownloads.SelectedItemIndex = 0;
            adxRibbonTabSendMsgDownloads.SizeString = "99";

            adxRibbonTabSendMsgDownloadsCustom.Caption = "(custom)";
            adxRibbonTabSendMsgDownloadsCustom.Id = "SelveNor_button_DownloadsAvailableCustom";
            adxRibbonTabSendMsgDownloadsCustom.ImageTransparentColor = Color.Transparent;
            adxRibbonTabSendMsgDownloadsCustom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonItem1.Caption = "1";
            adxRibbonItem1.Id = "SelveNor_dropdown_DownloadsCount1";
            adxRibbonItem1.ImageTransparentColor = Color.Transparent;

            adxRibbonItem2.Caption = "2";
            adxRibbonItem2.Id = "SelveNor_dropdown_DownloadsCount2";
            adxRibbonItem2.ImageTransparentColor = Color.Transparent;

            adxRibbonItem3.Caption = "3";
            adxRibbonItem3.Id = "SelveNor_dropdown_DownloadsCount3";
            adxRibbonItem3.ImageTransparentColor = Color.Transparent;

            adxRibbonItem4.Caption = "5";
            adxRibbonItem4.Id = "SelveNor_dropdown_DownloadsCount5";
            adxRibbonItem4.ImageTransparentColor = Color.Transparent;

            adxRibbonItem5.Caption = "10";
            adxRibbonItem5.Id = "SelveNor_dropdown_DownloadsCount10";
            adxRibbonItem5.ImageTransparentColor = Color.Transparent;

            adxRibbonTabSendMsgExpires.Caption = "Expires";
            adxRibbonTabSendMsgExpires.Controls.Add(adxRibbonTabSendMsgExpiresCustom);
            adxRibbonTabSendMsgExpires.Id = "SelveNor_dropdown_ExpiresIn";
            adxRibbonTabSendMsgExpires.ImageTransparentColor = Color.Transparent;
            adxRibbonTabSendMsgExpires.Items.Add(adxRibbonItem6);
            adxRibbonTabSendMsgExpires.Items.Add(adxRibbonItem7);
            adxRibbonTabSendMsgExpires.Items.Add(adxRibbonItem8);
            adxRibbonTabSendMsgExpires.Ribbons = ADXRibbons.msrOutlookMailCompose;
            adxRibbonTabSendMsgExpires.SelectedItemIndex = 0;
            adxRibbonTabSendMsgExpires.SizeString = "15 days";

            adxRibbonTabSendMsgExpiresCustom.Caption = "(custom)";
            adxRibbonTabSendMsgExpiresCustom.Id = "SelveNor_button_ExpiresCustom";
            adxRibbonTabSendMsgExpiresCustom.ImageTransparentColor = Color.Transparent;
            adxRibbonTabSendMsgExpiresCustom.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonItem6.Caption = "7 days";
            adxRibbonItem6.Id = "SelveNor_dropdown_ExpiresIn7";
            adxRibbonItem6.ImageTransparentColor = Color.Transparent;

            adxRibbonItem7.Caption = "15 days";
            adxRibbonItem7.Id = "SelveNor_dropdown_ExpiresIn15";
            adxRibbonItem7.ImageTransparentColor = Color.Transparent;

            adxRibbonItem8.Caption = "30 days";
            adxRibbonItem8.Id = "SelveNor_dropdown_ExpiresIn30";
            adxRibbonItem8.ImageTransparentColor = Color.Transparent;

            adxRibbonSetupLauncher.Id = "SelveNor_compose_OptionSetup";
            adxRibbonSetupLauncher.Ribbons = ADXRibbons.msrOutlookMailCompose;

            adxRibbonGroupIncludeReplacement.AutoScale = true;
            adxRibbonGroupIncludeReplacement.Caption = "Include";
            adxRibbonGroupIncludeReplacement.Controls.Add(adxRibbonGroupIncludeReplacementAttachFile);
            adxRibbonGroupIncludeReplacement.Controls.Add(adxRibbonGroupIncludeReplacementSignatures);
            adxRibbonGroupIncludeReplacement.Id = "SelveNor_compose_GroupIncludeMainTabReplacement";
            adxRibbonGroupIncludeReplacement.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupIncludeReplacement.InsertBeforeIdMso = "GroupIncludeMainTab";
            adxRibbonGroupIncludeReplacement.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            adxRibbonGroupIncludeReplacement.Visible = false;

            adxRibbonGroupIncludeReplacementAttachFile.Caption = "Attach File";
            adxRibbonGroupIncludeReplacementAttachFile.Id = "SelveNor_compose_InsertAttachFileReplacement";
            adxRibbonGroupIncludeReplacementAttachFile.ImageMso = "AttachFile";
            adxRibbonGroupIncludeReplacementAttachFile.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupIncludeReplacementAttachFile.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            adxRibbonGroupIncludeReplacementAttachFile.Size = ADXRibbonXControlSize.Large;
            adxRibbonGroupIncludeReplacementAttachFile.OnClick += adxRibbonButtonAttachFile_OnClick;

            adxRibbonGroupIncludeReplacementSignatures.Id = "SelveNor_compose_SignatureInsertMenuReplacement";
            adxRibbonGroupIncludeReplacementSignatures.IdMso = "SignatureInsertMenu";
            adxRibbonGroupIncludeReplacementSignatures.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupIncludeReplacementSignatures.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;
            adxRibbonGroupIncludeReplacementSignatures.Size = ADXRibbonXControlSize.Large;

            adxRibbonGroupIncludeBuiltIn.Id = "adxRibbonGroup_GroupIncludeMainTab";
            adxRibbonGroupIncludeBuiltIn.IdMso = "GroupIncludeMainTab";
            adxRibbonGroupIncludeBuiltIn.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupIncludeBuiltIn.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend;

            adxRibbonTabInlineResponse.Context = "Context.TabComposeTools";
            adxRibbonTabInlineResponse.Controls.Add(adxRibbonGroupInlineResponse);
            adxRibbonTabInlineResponse.Id = "xTabNewMailMessage_73117ecdf1c34da5829f8bc7a17b75d2";
            adxRibbonTabInlineResponse.IdMso = "TabMessage";
            adxRibbonTabInlineResponse.Ribbons = ADXRibbons.msrOutlookExplorer;

            adxRibbonGroupInlineResponse.Id = "SelveNor_InlineResponse_Group";
            adxRibbonGroupInlineResponse.Image = 0;
            adxRibbonGroupInlineResponse.ImageList = imageList32;
            adxRibbonGroupInlineResponse.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupInlineResponse.InsertAfterIdMso = "GroupIncludeMainTab";
            adxRibbonGroupInlineResponse.Ribbons = ADXRibbons.msrOutlookExplorer;

            adxRibbonTabMeetings.Caption = "SELVENOR";
            adxRibbonTabMeetings.Controls.Add(adxRibbonGroupMeeting);
            adxRibbonTabMeetings.Id = "TabAppointment_73117ecdf1c34da5829f8bc7a17b75d2";
            adxRibbonTabMeetings.InsertAfterIdMso = "TabInsert";
            adxRibbonTabMeetings.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;

            adxRibbonGroupMeeting.Id = "SelveNor_SendMeeting_Group";
            adxRibbonGroupMeeting.ImageTransparentColor = Color.Transparent;
            adxRibbonGroupMeeting.Ribbons = (ADXRibbons)63895502872L;

            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxRibbonButtonAppointmentAttach);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxRibbonButtonAppointmentFolder);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxRibbonButtonAppointmentAttachAll);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxMeetingInsertFileRequest);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxRibbonButtonAppointmentSecureSend);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxRibbonButtonAppointmentResend);
            adxRibbonSplitButtonMenuAppointmentAttach.Controls.Add(adxMeetingSetup);
            adxRibbonSplitButtonMenuAppointmentAttach.Id = "SelveNor_button_appt_SplitMenu";
            adxRibbonSplitButtonMenuAppointmentAttach.ImageTransparentColor = Color.Transparent;
            adxRibbonSplitButtonMenuAppointmentAttach.ItemSize = ADXRibbonXItemSize.Large;
            adxRibbonSplitButtonMenuAppointmentAttach.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonSplitButtonMenuAppointmentAttach.Size = ADXRibbonXControlSize.Large;

            adxRibbonButtonAppointmentAttach.Id = "SelveNor_button_appt_OptionAttach";
            adxRibbonButtonAppointmentAttach.Image = 0;
            adxRibbonButtonAppointmentAttach.ImageList = imageList32;
            adxRibbonButtonAppointmentAttach.ImageTransparentColor = Color.Transparent;
            adxRibbonButtonAppointmentAttach.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonButtonAppointmentAttach.Size = ADXRibbonXControlSize.Large;

            adxRibbonButtonAppointmentFolder.Id = "SelveNor_button_appt_OptionAttachFolder";
            adxRibbonButtonAppointmentFolder.Image = 1;
            adxRibbonButtonAppointmentFolder.ImageList = imageList32;
            adxRibbonButtonAppointmentFolder.ImageTransparentColor = Color.Transparent;
            adxRibbonButtonAppointmentFolder.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonButtonAppointmentFolder.Size = ADXRibbonXControlSize.Large;

            adxRibbonButtonAppointmentAttachAll.Id = "SelveNor_button_appt_OptionAttachAll";
            adxRibbonButtonAppointmentAttachAll.ImageMso = "CopyAttach";
            adxRibbonButtonAppointmentAttachAll.ImageTransparentColor = Color.Transparent;
            adxRibbonButtonAppointmentAttachAll.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonButtonAppointmentAttachAll.Size = ADXRibbonXControlSize.Large;

            adxMeetingInsertFileRequest.Id = "SelveNor_button_appt_OptionFileRequest";
            adxMeetingInsertFileRequest.Image = 5;
            adxMeetingInsertFileRequest.ImageList = imageList32;
            adxMeetingInsertFileRequest.ImageTransparentColor = Color.Transparent;
            adxMeetingInsertFileRequest.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxMeetingInsertFileRequest.Size = ADXRibbonXControlSize.Large;

            adxRibbonButtonAppointmentSecureSend.Id = "SelveNor_button_appt_OptionPrivateMessage";
            adxRibbonButtonAppointmentSecureSend.Image = 2;
            adxRibbonButtonAppointmentSecureSend.ImageList = imageList32;
            adxRibbonButtonAppointmentSecureSend.ImageTransparentColor = Color.Transparent;
            adxRibbonButtonAppointmentSecureSend.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonButtonAppointmentSecureSend.Size = ADXRibbonXControlSize.Large;

            adxRibbonButtonAppointmentResend.Id = "SelveNor_button_appt_OptionResend";
            adxRibbonButtonAppointmentResend.Image = 3;
            adxRibbonButtonAppointmentResend.ImageList = imageList32;
            adxRibbonButtonAppointmentResend.ImageTransparentColor = Color.Transparent;
            adxRibbonButtonAppointmentResend.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxRibbonButtonAppointmentResend.Size = ADXRibbonXControlSize.Large;

            adxMeetingSetup.Id = "SelveNor_button_meeting_OptionSetup2";
            adxMeetingSetup.Image = 4;
            adxMeetingSetup.ImageList = imageList32;
            adxMeetingSetup.ImageTransparentColor = Color.Transparent;
            adxMeetingSetup.Ribbons = ADXRibbons.msrOutlookMeetingRequestSend | ADXRibbons.msrOutlookAppointment;
            adxMeetingSetup.Size = ADXRibbonXControlSize.Large;

            adxOutlookAppEvents.ItemSend += adxOutlookAppEvents_ItemSend;
            adxOutlookAppEvents.Quit += adxOutlookAppEvents_Quit;
            adxOutlookAppEvents.NewInspector += adxOutlookAppEvents_NewInspector;
            adxOutlookAppEvents.InspectorActivate += adxOutlookAppEvents_InspectorActivate;
            adxOutlookAppEvents.InspectorClose += adxOutlookAppEvents_InspectorClose;
            adxOutlookAppEvents.ExplorerActivate += adxOutlookAppEvents_ExplorerActivate;
            adxOutlookAppEvents.AutoDiscoverComplete += adxOutlookAppEvents_AutoDiscoverComplete;
            adxOutlookAppEvents.SyncEnd += adxOutlookAppEvents_SyncEnd;
            adxOutlookAppEvents.ExplorerInlineResponseEx += adxOutlookAppEvents_ExplorerInlineResponseEx;
            adxOutlookAppEvents.ExplorerInlineResponseCloseEx += adxOutlookAppEvents_ExplorerInlineResponseCloseEx;

            ribbonCommandBrowseToAttach.Id = "adxRibbonCommand_a7dda6f1d6d844688cfb60cd952687ffXX";
            ribbonCommandBrowseToAttach.IdMso = "BrowseToAttach";
            ribbonCommandBrowseToAttach.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend |
                                                  ADXRibbons.msrOutlookAppointment | ADXRibbons.msrOutlookExplorer;
            ribbonCommandBrowseToAttach.OnAction += ribbonCommandAttach_OnAction;

            ribbonCommandAttach.Id = "adxRibbonCommand_a7dda6f1d6d844688cfb60cd952687ff";
            ribbonCommandAttach.IdMso = "AttachFile";
            ribbonCommandAttach.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend |
                                          ADXRibbons.msrOutlookAppointment | ADXRibbons.msrOutlookExplorer;
            ribbonCommandAttach.OnAction += ribbonCommandAttach_OnAction;

            adxKeyboardShortcutPasteShiftIns.ShortcutText = "Shift+INSERT";
            adxKeyboardShortcutPasteShiftIns.Action += adxKeyboardShortcutPasteShiftIns_Action;

            adxKeyboardShortcutPasteCtrlV.ShortcutText = "Ctrl+V";
            adxKeyboardShortcutPasteCtrlV.Action += adxKeyboardShortcutPasteCtrlV_Action;

            adxRibbonCommandPaste.Id = "adxRibbonCommand_26cace815bfa466a842fd4631183426d";
            adxRibbonCommandPaste.IdMso = "Paste";
            adxRibbonCommandPaste.Ribbons = ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookMeetingRequestSend |
                                            ADXRibbons.msrOutlookResponseCompose | ADXRibbons.msrOutlookExplorer;
            adxRibbonCommandPaste.OnAction += adxRibbonCommandPaste_OnAction;

            AddinName = "SelveNor Outlook Plugin 2019";
            Description = "SelveNor plugin for Microsoft Outlook, version 2019";
            DisplayAlerts = false;
            HandleShortcuts = true;
            SupportedApps = ADXOfficeHostApp.ohaOutlook;
            UnmanagedHooks = true;
            AddinInitialize += AddinModule_AddinInitialize;
            AddinStartupComplete += AddinModule_AddinStartupComplete;
            AddinFinalize += AddinModule_AddinFinalize;
            AddinBeginShutdown += AddinModule_AddinBeginShutdown;
            OnError += AddinModule_OnError;
            OnRibbonBeforeCreate += AddinModule_OnRibbonBeforeCreate;
            OnRibbonBeforeLoad += AddinModule_OnRibbonBeforeLoad;
            OnRibbonLoaded += AddinModule_OnRibbonLoaded;
        }

        /// <summary>
        /// Wraps the class factory and runs the one-time startup for a module: creating MainLogic
        /// and the ribbon helper, registering services, loading the service host, building host
        /// information, drag-drop handling and policies.
        /// </summary>
        private class InitializationHelper
        {
            private readonly AddinModule module;
            private MainLogic mainLogic;

            public static T CreatePolicy<T>() where T : class
            {
                return ClassFactory.Instance.CreatePolicy<T>();
            }

            public static void Create<T>(out T value) where T : class
            {
                ClassFactory.Create(out value);
            }

            public static void Shutdown()
            {
                ClassFactory.Shutdown();
            }

            /// <summary>
            /// Bootstraps a new factory with the Outlook bootstrapper when none exists, otherwise
            /// reconfigures the existing one; the caller disposes the returned scope.
            /// </summary>
            public static IDisposable DoBootstrapping()
            {
                return !ClassFactory.HasInstance ? ClassFactory.BootstrapAndConfigure(new OutlookPluginBootstrapper()) : ClassFactory.Configure();
            }

            /// <summary>
            /// Inverts the send processor's result: a false result from it becomes true here, which
            /// adxOutlookAppEvents_ItemSend uses as Cancel, so the item is not sent.
            /// </summary>
            public static bool ProcessSend(object comItem, IOutlookWindowContext windowContext)
            {
                return !ClassFactory.Instance.CreatePolicy<ActionProcessSend>()
                                    .ProcessSend(comItem, windowContext);
            }

            public InitializationHelper(AddinModule module)
            {
                this.module = module;
            }

            /// <summary>
            /// Registers the loader as a disposable service, registers the host path only when the
            /// host is Outlook, then creates and opens the service host; each step logs its own
            /// error, so a failure does not stop ConnectUploader from running.
            /// </summary>
            private void LoadWcfService()
            {
                OutlookHostServiceLoader wcfServiceLoader =
                    new OutlookHostServiceLoader(mainLogic.SettingsProvider.CurrentSettings);
                Utils.RegisterDisposableService(wcfServiceLoader);

                if (module.HostType == ADXOfficeHostApp.ohaOutlook)
                {
                    Utils.ExecuteAndLogError(wcfServiceLoader.RegisterPathToHostApplication);
                }

                Utils.ExecuteAndLogError(() =>
                {
                    wcfServiceLoader.CreateHost(new OutlookHostService(mainLogic));
                    wcfServiceLoader.Open();
                });

                mainLogic.ConnectUploader();
            }

            /// <summary>
            /// Bootstrapping is scoped to the initialization; any exception is shown to the user
            /// and then rethrown so callers' logging wrappers still record it.
            /// </summary>
            public void RunInitialization()
            {
                try
                {
                    using (DoBootstrapping())
                    {
                        RunInitializationInner();
                    }
                }
                catch (Exception ex)
                {
                    ShowInitializationError(ex);
                    throw;
                }
            }

            /// <summary>
            /// Each step has its own try block so that failing to find a trace folder never blocks
            /// the error message.
            /// </summary>
            private static void ShowInitializationError(Exception ex)
            {
                string path = null;
                try
                {
                    // The tracing module's folder is preferred; a failure here leaves path null.
                    path = ClassFactory.Instance.CreatePolicy<ITracingModule>().CoreTraceFolder;
                }
                catch
                {
                }

                try
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        // Falls back to the first default trace path when no folder was found.
                        path = DefaultTracingModule.TryPaths.First();
                    }
                }
                catch
                {
                }

                MessageBox.Show(
                    Utils.Format(AddinResources.FailedToInitialize, AddinResources.AddinName, ex.Message, path),
                    AddinResources.AddinName, MessageBoxButtons.OK, MessageBoxIcon.Error);

                try
                {
                    // Opens the trace folder for the user after the message box is dismissed; the
                    // started process object is disposed at once.
                    if (!string.IsNullOrEmpty(path))
                    {
                        // ReSharper disable once AssignNullToNotNullAttribute
                        using (System.Diagnostics.Process.Start(path))
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// MainLogic and the ribbon helper are stored on the module first because
            /// LoadWcfService, EnsureDragDropHandler and the RibbonStructureHandler access below
            /// all read module.mainLogic.
            /// </summary>
            private void RunInitializationInner()
            {
                ClassFactory.Create(out mainLogic, true);
                module.mainLogic = mainLogic;
                ClassFactory.Create(out ConfigurableRibbonHandler ribbonHelper, true);
                module.ribbonHelper = ribbonHelper;

                // Registers MainLogic and its action services under their interfaces so
                // factory-created objects can resolve them.
                ClassFactory.Instance.Register((IRibbonStructureLogic) mainLogic);
                ClassFactory.Instance.Register((IRibbonRefreshController) mainLogic.ActionServices);

                ClassFactory.Instance.Register(mainLogic.ActionServices);
                ClassFactory.Instance.Register(mainLogic.ActionServices.ActiveItemProcessor);

                LoadWcfService();

                ribbonHelper.RibbonTabInlineResponse = module.adxRibbonTabInlineResponse;
                ribbonHelper.RibbonTabMeetings = module.adxRibbonTabMeetings;
                ribbonHelper.RibbonTabSendMessage = module.adxRibbonTabSendMsg;
                mainLogic.RibbonRelevantPreferencesUpdated += module.MainLogic_RibbonRelevantPreferencesUpdated;
                module.GetContainer().Add(mainLogic);

                // Host information: inline responses from major version 15, a version built from
                // the major number only (16 gives 16.0), and delegates for window handles and
                // default email domains.
                HostInfo hostInfo = new HostInfo
                {
                    InlineResponseSupported = module.HostMajorVersion >= 15, 
                    HostVersion = new Version(module.HostMajorVersion, 0),
                    GetWindowHandleDelegate = module.GetOutlookWindowHandle, 
                    GetActiveWindowHandleDelegate = GetActiveWindowHandle,
                    GetDefaultEmailDomainsDelegate = GetDefaultEmailDomains
                };
                
                // Environment info is published before the drag-drop handler and ribbon structure
                // are created.
                Utils.EnvironmentInfo = new OutlookEnvironmentInformation(module, hostInfo);
                ClassFactory.Instance.Register<IHostInfo>(hostInfo);
                mainLogic.ActionServices.HostInfo = hostInfo;
                ClassFactory.Instance.Register<IWindowResolver>(new WindowResolver(hostInfo));

                EnsureDragDropHandler();
                ApplyModulePolicies();

                // Reading RibbonStructureHandler creates the structure and the commands handler if
                // needed, so it must come before the commands handler is used on the line after
                // next.
                module.RibbonStructureHandler.RibbonStructureLogic = mainLogic;
                ribbonHelper.OutlookRibbonVersion = module.HostMajorVersion;
                module.ribbonCommandsHandler.RibbonHelper = ribbonHelper;

                // Each settings save forces a resource pass limited to visibility, regardless of
                // running state.
                mainLogic.SettingsProvider.Saved += (s, a) => module.ApplyResourcesInner(false, true, true);
            }

            /// <summary>
            /// Creates the drag-drop handler only once and registers it as the window info service.
            /// </summary>
            private void EnsureDragDropHandler()
            {
                if (module.dragDropHandler == null)
                {
                    DragDropHandlerServices services =
                        new DragDropHandlerServices { MainLogic = mainLogic, MainModule = module };

                    DragDropHookMode hookMode;
                    // Mode choice: the NoInterceptDragDrop setting wins; otherwise major version
                    // 15 gives Legacy and 16 or later gives Outlook2019.
                    if (mainLogic.SettingsProvider.CurrentSettings.NoInterceptDragDrop)
                    {
                        hookMode = DragDropHookMode.None;
                    }
                    else if (module.HostMajorVersion < 16)
                    {
                        hookMode = DragDropHookMode.Legacy;
                    }
                    else
                    {
                        hookMode = DragDropHookMode.Outlook2019;
                    }

                    module.dragDropHandler = new DragDropHandler(module.OutlookApp, services, hookMode);
                    ClassFactory.Instance.Register<IWindowInfoService>(module.dragDropHandler);
                }
            }

            /// <summary>
            /// A true DisableOutlookEvents policy disables the Outlook events component, so none of
            /// the adxOutlookAppEvents handlers run; a missing value counts as false.
            /// </summary>
            private void ApplyModulePolicies()
            {
                if (SettingsHelper.GetBoolPolicySetting(mainLogic.SettingsProvider.CurrentSettings,
                                                        @"DisableOutlookEvents") ?? false)
                {
                    Utils.TraceInformation(@"Handling of Outlook events disabled due to policy 'DisableOutlookEvents'");
                    module.adxOutlookAppEvents.Enabled = false;
                }
            }

            private object GetActiveComWindow()
            {
                // Errors from reading the active window are logged by the wrapper rather than
                // thrown.
                return Utils.ExecuteAndLogError(() => module.OutlookApp.ActiveWindow());
            }

            /// <summary>
            /// Returns the active window's handle only when it belongs to this process; in every
            /// other case, including no active window, it returns IntPtr.Zero.
            /// </summary>
            private IntPtr GetActiveWindowHandle()
            {
                using (ComItemWrapper wrapper = new ComItemWrapper(GetActiveComWindow()))
                {
                    if (wrapper.HasValue)
                    {
                        IntPtr p = module.GetOutlookWindowHandle(wrapper.ComItem);

                        if (NativeMethods.CheckWindowHandleBelongsToCurrentProcess(p))
                        {
                            return p;
                        }
                    }
                }

                return IntPtr.Zero;
            }

            /// <summary>
            /// Collects the email domains of all Outlook accounts, skipping empty and likely shared
            /// domains; duplicates are compared without regard to case and only the first spelling
            /// is kept, in account order.
            /// </summary>
            private string[] GetDefaultEmailDomains()
            {
                List<string> ourDomains = new List<string>();
                HashSet<string> ourDomainsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Outlook.NameSpace ns = module.OutlookApp.Session;
                SmtpAddressProcessor smtpAddressProcessor = new SmtpAddressProcessor();

                using (ComItemWrapper<Outlook.Accounts> accountsWrapper = ComItemWrapper.Wrap(() => ns.Accounts))
                {
                    Outlook.Accounts accts = accountsWrapper.ComItem;
                    // The Accounts collection is indexed from 1 through Count, as Outlook COM
                    // collections are.
                    for (int idx = 1; idx <= accts.Count; idx++)
                    {
                        using (ComItemWrapper<Outlook.Account> acctWrapper = ComItemWrapper.Wrap(() => accts[idx]))
                        {
                            foreach (string emailAddress in smtpAddressProcessor.ResolveSenderEmailAddress(
                                acctWrapper.ComItem))
                            {
                                string domain = SmtpAddressProcessor.ExtractDomainFromEmail(emailAddress);

                                // HashSet.Add returns false for a domain already seen, so the list
                                // receives each domain once.
                                if (!string.IsNullOrEmpty(domain) &&
                                    !SmtpAddressProcessor.IsLikelySharedEmailDomain(domain) &&
                                    ourDomainsSet.Add(domain))
                                {
                                    ourDomains.Add(domain);
                                }
                            }
                        }
                    }
                }

                return ourDomains.ToArray();
            }
        }

        /// <summary>
        /// Short-lived helper created per call that pushes localized text, branding, glyphs and
        /// visibility onto the module's ribbon controls.
        /// </summary>
        private class ApplyResourceHandler
        {
            private readonly AddinModule module;

            public ApplyResourceHandler(AddinModule module)
            {
                this.module = module;
            }

            /// <summary>
            /// Sets the UI culture first so all resources are read in the right language, then
            /// applies resources control by control and optionally reloads the ribbon.
            /// </summary>
            public void ApplyResourcesInnerHandler(bool reloadAfterAction, bool visibilityOnly)
            {
                InitializationHelper.CreatePolicy<ISettingsLoader>().SetUiCulture();
                module.mainLogic.RestoreCurrentUICulture();

                // The worker carries the visibility-only and reload flags; the proxy applies its
                // results to every copy of a control held by the ribbon structure.
                UpdateRibbonResourceWorker worker = InitializationHelper.CreatePolicy<UpdateRibbonResourceWorker>();
                worker.VisibilityOnly = visibilityOnly;
                worker.ReloadAfterAction = reloadAfterAction;

                UpdateRibbonResourceWorkerProxy handler =
                    new UpdateRibbonResourceWorkerProxy { Worker = worker, RibbonStructureHandler = module.RibbonStructureHandler };
                handler.ApplyMappedSecurityOptionResources();
                handler.ApplyResources(module.adxRibbonGroupIncludeSendMsg);
                handler.ApplyResources(module.adxRibbonSetupLauncher);

                // The add-in name and branded description are updated only on a full pass, not on
                // a visibility-only pass.
                if (!worker.VisibilityOnly)
                {
                    module.AddinName = AddinResources.AddinName;
                    module.Description = worker.ApplyBranding(AddinResources.AddinDescription);
                }

                handler.ApplyResources(module.adxMeetingSetup, JaldeTroUiCommand.WebAccessGenerator);
                handler.ApplyResources(module.btnSecureAttach, JaldeTroUiCommand.SecureAttachSelect);
                handler.ApplyResources(module.btnSecureAttachFolder, JaldeTroUiCommand.SecureAttachFolders);
                handler.ApplyResources(module.btnSecureAttachAll, JaldeTroUiCommand.SecureAttachAll);
                handler.ApplyResources(module.btnSecureSend, JaldeTroUiCommand.SecureSend);
                handler.ApplyResources(module.btnSecureResend, JaldeTroUiCommand.SecureResend);
                handler.ApplyResources(module.btnButtonSetup, JaldeTroUiCommand.WebAccessGenerator);
                handler.ApplyResources(module.btnInsertFileRequest, JaldeTroUiCommand.FileRequest);

                handler.ApplyResources(module.adxMeetingInsertFileRequest, JaldeTroUiCommand.FileRequest);

                handler.ApplyResources(module.adxRibbonButtonAppointmentAttach, JaldeTroUiCommand.SecureAttachSelect);
                handler.ApplyResources(module.adxRibbonButtonAppointmentFolder, JaldeTroUiCommand.SecureAttachFolders);
                handler.ApplyResources(module.adxRibbonButtonAppointmentAttachAll, JaldeTroUiCommand.SecureAttachAll);
                handler.ApplyResources(module.adxRibbonButtonAppointmentSecureSend, JaldeTroUiCommand.SecureSend);
                handler.ApplyResources(module.adxRibbonButtonAppointmentResend, JaldeTroUiCommand.SecureResend);

                handler.ApplyResources(module.btnSecureAttachSplit);
                handler.ApplyResources(module.btnSecureAttachSplitMenu);
                handler.ApplyResources(module.adxRibbonSplitButtonMenuAppointmentAttach);

                handler.ApplyResourcesToSecuritySelector(module.adxRibbonGallerySecuritySelectorSendMsg,
                                                  module.adxRibbonTabSendMsgRequireAuthentication);
                handler.ApplyResourcesToAutoUploadSelector(module.adxRibbonGalleryAutoUploadSelectorSendMsg);

                worker.ApplyResources(module.adxRibbonTabSendMsgPrivateMessage, SelveNorCheckboxType.PrivateMessage);
                worker.ApplyResources(module.adxRibbonTabSendMsgDownloads, SelveNorDropDownType.DownloadSelector);
                worker.ApplyResources(module.adxRibbonTabSendMsgExpires, SelveNorDropDownType.ExpirySelector);

                SharedSettings settings = module.mainLogic.SettingsProvider.CurrentSettings;

                // When the ReplaceIncludeFile policy is on, the replacement Include group is shown
                // with policy captions; otherwise the built-in group stays visible.
                bool replaceIncludeFile = SettingsHelper.GetBoolPolicySetting(settings, "ReplaceIncludeFile") ?? false;
                if (replaceIncludeFile)
                {
                    // Looks up ReplaceIncludeFile plus a suffix, for example
                    // ReplaceIncludeFileButtonCaption; an empty value becomes null so the default
                    // caption applies.
                    Func<string, string> getCustomString = sufix =>
                    {
                        string customString = SettingsHelper.GetStringPolicySetting(settings, "ReplaceIncludeFile" + sufix);
                        return string.IsNullOrEmpty(customString) ? null : customString;
                    };

                    module.adxRibbonGroupIncludeReplacementAttachFile.Caption = getCustomString("ButtonCaption") ?? ButtonCaptions.AttachFileCaption;
                    module.adxRibbonGroupIncludeReplacementAttachFile.SuperTip = getCustomString("ButtonSuperTip") ?? ButtonCaptions.AttachFileSuperTip;
                    module.adxRibbonGroupIncludeReplacementAttachFile.ScreenTip = getCustomString("ButtonScreenTip") ?? ButtonCaptions.AttachFileScreenTip;
                    module.adxRibbonGroupIncludeReplacement.Caption = getCustomString("GroupCaption") ?? ButtonCaptions.IncludeGroupCaption;
                }

                // The two groups are given opposite visibility, so exactly one of them is shown.
                module.adxRibbonGroupIncludeReplacement.Visible = replaceIncludeFile;
                module.adxRibbonGroupIncludeBuiltIn.Visible = !replaceIncludeFile;

                // The reload flag is read back from the worker, which may differ from the value
                // set above if the worker changed it.
                if (worker.ReloadAfterAction)
                {
                    module.ReloadRibbon();
                }
            }

            /// <summary>
            /// The gallery icon reflects the given choice, while each option keeps a fixed icon:
            /// Default uses null, On uses true and Off uses false, applied to every copy of each
            /// control.
            /// </summary>
            public void UpdateUploadPreferenceGlyphs(bool? selectedValue)
            {
                UpdateRibbonResourceWorkerProxy handler =
                    new UpdateRibbonResourceWorkerProxy {RibbonStructureHandler = module.RibbonStructureHandler};

                foreach (ADXRibbonGallery items in handler.GetAllCopies(module.adxRibbonGalleryAutoUploadSelectorSendMsg))
                {
                    items.Glyph = module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(selectedValue);
                }

                foreach (ADXRibbonItem items in handler.GetAllCopies(module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionDefault))
                {
                    items.Glyph = module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(null);
                }

                foreach (ADXRibbonItem items in handler.GetAllCopies(module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOn))
                {
                    items.Glyph = module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(true);
                }

                foreach (ADXRibbonItem items in handler.GetAllCopies(module.adxRibbonGalleryAutoUploadSelectorSendMsgOptionOff))
                {
                    items.Glyph = module.RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(false);
                }
            }
        }

        /// <summary>
        /// Per-event helper for item send and paste, resolving the current window or ribbon context
        /// before handing the work to MainLogic.
        /// </summary>
        private class AppEventHandler
        {
            private readonly AddinModule module;

            public AppEventHandler(AddinModule module)
            {
                this.module = module;
            }

            /// <summary>
            /// True when the window-class check reports the Word editor, or when the foreground
            /// window is one of the windows found under this context's Outlook window; a zero
            /// foreground handle gives false.
            /// </summary>
            private bool DetectInWordEditor(IOutlookWindowContext comCtx)
            {
                if (NativeMethods.IsInWordEditorByWindowClass())
                {
                    return true;
                }

                IntPtr activeNativeWindow = NativeMethods.GetForegroundWindow();

                if (activeNativeWindow != IntPtr.Zero)
                {
                    WindowClassAnalyzer windowAnalyzer = new WindowClassAnalyzer(
                        module.GetOutlookWindowHandle(comCtx.ComWindow), OutlookItemContext.Either, true);

                    return windowAnalyzer.FindAllWindows().Any(p => p.Item1 == activeNativeWindow);
                }

                return false;
            }

            /// <summary>
            /// Tries to attach clipboard files; if nothing is attached it first tries the editor's
            /// Paste command and, only if that fails or does not apply, replays the keystrokes.
            /// </summary>
            public void HandlePaste(string resendCombination)
            {
                // Does nothing when NativeMethods reports a paste already in progress.
                if (NativeMethods.InPaste())
                {
                    return;
                }

                bool needResend = false;

                Utils.ExecuteAndLogError(() =>
                {
                    OnPaste(null, (r, s) =>
                    {
                        // Any failure to attach, including no context (which calls back with a
                        // null context), marks the keystrokes for resending.
                        if (!r)
                        {
                            needResend = true;
                            IOutlookWindowContext comCtx = s?.WindowContext;

                            if (comCtx != null && DetectInWordEditor(comCtx))
                            {
                                using (Utils.VerboseInfoActionLogger(@"Executing Paste"))
                                {
                                    Utils.ExecuteAndLogError(
                                        () =>
                                        {
                                            // A successful editor paste cancels the resend so the
                                            // content is not pasted twice.
                                            if (comCtx.ExecuteMso(@"Paste"))
                                            {
                                                Utils.TraceVerbose(@"Paste successful");
                                                needResend = false;
                                            }
                                        });
                                }
                            }
                        }
                    });
                }); 

                if (needResend)
                {
                    Utils.ExecuteAndLogError(() =>
                                                 {
                                                     SendKeysAndWait(resendCombination);
                                                 });
                }
            }

            /// <summary>
            /// The active window context is disposed after processing; when there is no active
            /// window a null context is passed.
            /// </summary>
            public bool OnItemSend(object item)
            {
                using (OutlookWindowContext comCtx = GetActiveComWindowContext())
                {
                    return InitializationHelper.ProcessSend(item, comCtx);
                }
            }

            /// <summary>
            /// Shortcut handling is off while keys are sent so the synthesized keystrokes are not
            /// caught by this module's shortcuts, and the finally block turns it back on unless the
            /// 0xFF policy disabled it.
            /// </summary>
            private void SendKeysAndWait(string resendCombination)
            {
                try
                {
                    module.HandleShortcuts = false;

                    // Mode 0 (the default) sends Shift+Insert, 1 replays the original combination,
                    // 2 uses the native Shift+Insert sender; any other value sends nothing.
                    switch (SettingsHelper.GetIntPolicySetting(module.mainLogic.SettingsProvider.CurrentSettings,
                                                               @"ResendKeyboardPasteMode") ?? 0)
                    {
                        case 2:
                            NativeMethods.SendShiftInsert();
                            break;
                        case 1:
                            SendKeys.SendWait(resendCombination);
                            break;
                        case 0:
                            SendKeys.SendWait(@"+{INS}");
                            break;
                    }
                }
                finally
                {
                    if (!module.disableAllKeyboardShortcuts)
                    {
                        module.HandleShortcuts = true;
                    }
                }
            }

            /// <summary>
            /// Returns true only when a context was found and files were actually attached; the
            /// callback always runs once with the outcome.
            /// </summary>
            public bool OnPaste(IRibbonControl ribbonControl, Action<bool, IOutlookItemContext> callback = null)
            {
                AttachFilesHelper handler = module.mainLogic.OnPaste();

                bool filesAttached = false;

                // Without files no item wrapper is created, so the callback reports false and the
                // caller falls back to a normal paste.
                bool hasFiles = handler.HasFiles;

                if (ExecuteInContext(
                                     ribbonControl, hasFiles,
                                    (wrapper, ctx) =>
                                     {
                                         if (wrapper != null)
                                         {
                                             filesAttached = handler.RunAttachFiles(wrapper);
                                             callback?.Invoke(filesAttached, ctx);
                                         }
                                         else
                                         {
                                             callback?.Invoke(false, ctx);
                                         }
                                     }))
                {
                    return filesAttached;
                }
                
                // Reached when no context could be resolved; the callback gets a null context.
                callback?.Invoke(false, null);
                return false;
            }

            /// <summary>
            /// With a ribbon control the context comes from the control and no window context is
            /// made; otherwise the active window is used and disposed afterwards. Returns true
            /// whenever a context was found, after the callback has run.
            /// </summary>
            private bool ExecuteInContext(IRibbonControl ribbonControl, bool wrapItem,
                                          Action<IOutlookItemWrapper, IOutlookItemContext> callback)
            {
                using (OutlookWindowContext winCtx = ribbonControl == null ? GetActiveComWindowContext() : null)
                {
                    IOutlookItemContext ctx = ribbonControl != null
                        ? module.ribbonCommandsHandler.GetContextWrapper(ribbonControl)
                        : module.ribbonCommandsHandler.GetContextWrapper(winCtx);

                    if (ctx != null)
                    {
                        // The wrapper exists only when wrapItem is true, and it is disposed after
                        // the callback.
                        using (IOutlookItemWrapper wrapper = wrapItem
                            ? module.mainLogic.ActionServices.ItemWrapperFactory.WrapFromContext(ctx)
                            : null)
                        {
                            callback(wrapper, ctx);
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns null when Outlook has no active window or reading it raises a COMException;
            /// callers own and dispose the returned context.
            /// </summary>
            private OutlookWindowContext GetActiveComWindowContext()
            {
                object comWindow = null;
                try
                {
                    comWindow = module.OutlookApp.ActiveWindow();
                }
                catch (COMException)
                {
                    comWindow = null;
                    // No active window likely
                }

                return comWindow != null ? new OutlookWindowContext(comWindow) : null;
            }
        }
    }
}
