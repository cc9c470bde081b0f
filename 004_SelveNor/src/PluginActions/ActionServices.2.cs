/*
 * Holds the shared services that plugin actions use: the UI helpers, the upload file processor
 * built from settings, the active item processor with its item wrapper factory, the attachment
 * source selector and the host info. Setting HostInfo connects the wrapper factory and swaps the
 * no-op selector, which reports NoAction, for a real one, so HostInfo must be set before secure
 * attach can select files. It also acts as the ribbon refresh controller by calling each
 * registered handler.
 */
using System;
using System.Collections.Generic;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.Settings;

namespace SelveNor.PluginActions
{
	internal class ActionServices : IRibbonRefreshController
    {
        private readonly UploadFileProcessor _uploadFileProcessor;
        /// <summary>
        /// Stays the no-op selector until HostInfo is assigned.
        /// </summary>
        private IAttachmentSourceSelector attachmentSourceSelector = new MockAttachmentSourceSelector();

        private IHostInfo hostInfo;
	    /// <summary>
	    /// A set, so adding the same delegate twice registers it only once. Its enumeration order
	    /// is not guaranteed to follow the order of registration.
	    /// </summary>
	    private readonly HashSet<Action> invalidateRibbonHandlers = new HashSet<Action>();
		private readonly ActiveItemProcessor _activeItemProcessor;

		public IExecutorHelper UiExecutorHelper { get; }
		public IUiHelper UiHelper { get; }

		public UploadFileProcessor UploadFileProcessor => this._uploadFileProcessor;
        public IHostInfo HostInfo
        {
            get => this.hostInfo;
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                this.hostInfo = value;
                // Connect runs before the new selector is built, and the same factory is passed to
                // the selector.
                this.ItemWrapperFactory.Connect(value);
                this.attachmentSourceSelector = new AgentAttachmentSourceSelector(this._uploadFileProcessor, value, this.ItemWrapperFactory);
            }
        }

        public IAttachmentSourceSelector AttachmentSourceSelector => this.attachmentSourceSelector;
        public ActiveItemProcessor ActiveItemProcessor => this._activeItemProcessor;
        public OutlookItemWrapperFactory ItemWrapperFactory => this._activeItemProcessor.ItemWrapperFactory;

        public ActionServices(IUiHelper uiHelper, ActiveItemProcessor activeItemProcessor, ISettingsProvider settingsProvider)
        {
			this.UiHelper = uiHelper;
	        this.UiExecutorHelper = new UiExecutorHelper(uiHelper);

			this._uploadFileProcessor = new UploadFileProcessor(this.UiExecutorHelper, settingsProvider);
			this._activeItemProcessor = activeItemProcessor;
			this.ItemWrapperFactory.AutoSaveCOMProperties =
			    SettingsHelper.GetBoolPolicySetting(settingsProvider.CurrentSettings, "AutoSaveCOMProperties");
		}

        public void AddInvalidateRibbonAction(Action action)
        {
            invalidateRibbonHandlers.Add(action);
        }

        public void InvalidateRibbon()
        {
            foreach (var item in invalidateRibbonHandlers)
            {
                item();
            }
        }

        private class MockAttachmentSourceSelector : IAttachmentSourceSelector
        {
            public IEnumerable<SelveNor.Wcf.FileSourceInfo> SelectedFileSources()
            {
                yield break;
            }

            public void Execute(IOutlookItemContext context, AttachFilesMode attachMode, SecureAttachMode sendRoutine)
            {
                    
            }

            public SecureAttachActionTaken TakeAction => SecureAttachActionTaken.NoAction;
        }
    }
}
