/*
 * Gathers the services that plugin actions share and acts as the ribbon refresh controller by
 * running registered invalidation callbacks. Until HostInfo is assigned, AttachmentSourceSelector
 * selects nothing and reports NoAction; assigning HostInfo connects the item wrapper factory and
 * creates an AgentAttachmentSourceSelector. The upload processor and UI executor are created in
 * the constructor, so they exist before HostInfo can be set.
 */
using System;
using System.Collections.Generic;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.Settings;
using SelveNor.Windows;

namespace SelveNor.PluginActions
{
    internal class ActionServices : IRibbonRefreshController
    {
        /// <summary>
        /// Selects no files, ignores Execute and always reports NoAction, so attach actions run
        /// before HostInfo is set do nothing.
        /// </summary>
        private class MockAttachmentSourceSelector : IAttachmentSourceSelector
        {
            public IEnumerable<Wcf.FileSourceInfo> SelectedFileSources()
            {
                yield break;
            }

            public void Execute(IOutlookItemContext context, AttachFilesMode attachMode, SecureAttachMode sendRoutine)
            {
                // nothing!
            }

            public SecureAttachActionTaken TakeAction => SecureAttachActionTaken.NoAction;
        }

        public IExecutorHelper UiExecutorHelper { get; }
        public IUiHelper UiHelper { get; }
        public UploadFileProcessor UploadFileProcessor { get; }
        IHostInfo hostInfo;

        public IHostInfo HostInfo
        {
            get => hostInfo;
            set
            {
                // Each assignment connects the factory to the new host and replaces the selector
                // with one built on it.
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                hostInfo = value;
                ItemWrapperFactory.Connect(value);
                attachmentSourceSelector = new AgentAttachmentSourceSelector(UploadFileProcessor, value, ItemWrapperFactory);
            }
        }

        IAttachmentSourceSelector attachmentSourceSelector = new MockAttachmentSourceSelector();
        public IAttachmentSourceSelector AttachmentSourceSelector => attachmentSourceSelector;

        public ActiveItemProcessor ActiveItemProcessor { get; }
        /// <summary>
        /// Not stored: it reads through ActiveItemProcessor, so that must be assigned first.
        /// </summary>
        public OutlookItemWrapperFactory ItemWrapperFactory => ActiveItemProcessor.ItemWrapperFactory;

        public TempFolderWorker TempFolder { get;}

        public ActionServices(IUiHelper uiHelper, ActiveItemProcessor activeItemProcessor, ISettingsProvider settingsProvider, TempFolderWorker tempFolder)
        {
            this.UiHelper = uiHelper;
            UiExecutorHelper = new UiExecutorHelper(uiHelper);
            UploadFileProcessor = new UploadFileProcessor(UiExecutorHelper, settingsProvider);
            ActiveItemProcessor = activeItemProcessor;
            TempFolder = tempFolder;
            // Relies on ActiveItemProcessor being assigned above; the policy value stays null when
            // unset.
            ItemWrapperFactory.AutoSaveCOMProperties = settingsProvider.CurrentSettings.GetBoolPolicySetting("AutoSaveCOMProperties");
        }

        /// <summary>
        /// A set, so registering the same delegate twice still runs it once per invalidation; call
        /// order follows HashSet enumeration, which is unspecified.
        /// </summary>
        readonly HashSet<Action> invalidateRibbonHandlers = new HashSet<Action>();

        public void AddInvalidateRibbonAction(Action action)
        {
            invalidateRibbonHandlers.Add(action);
        }

        public void InvalidateRibbon()
        {
            foreach (var action in invalidateRibbonHandlers)
            {
                action();
            }
        }
    }
}
