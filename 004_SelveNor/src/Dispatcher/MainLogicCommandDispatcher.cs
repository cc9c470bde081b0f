/*
 * Routes ribbon commands to the actions that carry them out, and runs the custom download-count
 * and expiry dialog itself. The three attach commands share one ActionRunSecureAttach, built in
 * the constructor, and differ only in the AttachFilesMode they pass. The other item commands go to
 * the insert-file-request, secure-send and resend actions passed in. The custom-preferences path
 * reads the item's preferences, asks the agent's dialog for new values, writes them back and
 * refreshes the window's ribbon.
 */
using System;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.PluginActions;
using SelveNor.Wcf;

namespace SelveNor.Dispatcher
{
    /// <summary>
    /// Routes a ribbon command to the action that carries it out. Setup needs no item; every other command
    /// works on the item of the window the ribbon belongs to.
    /// </summary>
    internal class MainLogicCommandDispatcher
    {
        private readonly MainLogic _mainLogic;
        private readonly ActionInsertFileRequest _actionInsertFileRequest;
        private readonly ActionSecureSend _actionSecureSend;
        private readonly ActionSecureResend _actionSecureResend;

        public MainLogicCommandDispatcher(MainLogic mainLogic, ActionInsertFileRequest actionInsertFileRequest,
            ActionSecureSend actionSecureSend, ActionSecureResend actionSecureResend)
        {
            _mainLogic = mainLogic;
            _actionInsertFileRequest = actionInsertFileRequest;
            _actionSecureSend = actionSecureSend;
            _actionSecureResend = actionSecureResend;
            // Built here over the same MainLogic's action services, so it works on the state this
            // dispatcher routes to; the property exposes this single instance.
            ActionRunSecureAttach = new ActionRunSecureAttach(mainLogic.ActionServices, ActiveItemAttachmentProcessor.Create(mainLogic));
        }

        public ActionRunSecureAttach ActionRunSecureAttach { get; }

        /// <summary>
        /// Commands that need no item; false for the others.
        /// </summary>
        public bool DispatchClick(RibbonCommandAction action)
        {
            // Only ShowSetup is handled here. Every other command gives false, and the item
            // overload also gives false for ShowSetup.
            switch (action)
            {
                case RibbonCommandAction.ShowSetup:
                    _mainLogic.LaunchSetup();
                    return true;
                default:
                    return false;
            }
        }

        public bool DispatchClick(RibbonCommandAction action, IOutlookItemContext context)
        {
            // All three attach commands run as RequestedByUser and differ only in the mode passed:
            // SpecifiedFilesOnly, FolderContents or ScanAttachments.
            switch (action)
            {
                case RibbonCommandAction.AttachFile:
                    ActionRunSecureAttach.RunSecureAttach(context, AttachFilesMode.SpecifiedFilesOnly, SecureAttachMode.RequestedByUser);
                    return true;
                case RibbonCommandAction.AttachFolder:
                    ActionRunSecureAttach.RunSecureAttach(context, AttachFilesMode.FolderContents, SecureAttachMode.RequestedByUser);
                    return true;
                case RibbonCommandAction.AttachAll:
                    ActionRunSecureAttach.RunSecureAttach(context, AttachFilesMode.ScanAttachments, SecureAttachMode.RequestedByUser);
                    return true;
                case RibbonCommandAction.InsertFileRequest:
                    _actionInsertFileRequest.InsertFileRequest(context);
                    return true;
                case RibbonCommandAction.PrivateMessage:
                    _actionSecureSend.FireSecureSend(context);
                    return true;
                case RibbonCommandAction.Resend:
                    _actionSecureResend.FireSecureResend(context);
                    return true;
                // Both custom entries go through the same method and differ only in the
                // CustomizePreferencesSource sent with the request.
                case RibbonCommandAction.CustomDownloads:
                    CustomizePreferences(context, CustomizePreferencesSource.DownloadCount);
                    return true;
                case RibbonCommandAction.CustomExpiry:
                    CustomizePreferences(context, CustomizePreferencesSource.ExpirationDate);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The "(custom)" entry of the downloads and expiry drop-downs: the agent asks for any download count,
        /// expiry and sender; the answer is stored on the item and the drop-downs are rebuilt to show it.
        /// </summary>
        private void CustomizePreferences(IOutlookItemContext context, CustomizePreferencesSource source)
        {
            var services = _mainLogic.ActionServices;
            var window = context.WindowContext.ComWindow;
            // Explorer windows read and store preferences through the Explorer context; any other
            // window, such as a compose window, uses Inspector.
            var itemContext = window is Microsoft.Office.Interop.Outlook._Explorer ? OutlookItemContext.Explorer : OutlookItemContext.Inspector;
            // The dialog is filled from a clone, so the stored preferences change only through
            // UpdateCurrentItem below.
            var current = services.ActiveItemProcessor.GetCurrentItemValue(window, itemContext, p => p.Clone());
            // Stays Guid.Empty when the context yields no item wrapper, and the request then
            // carries an empty session id.
            var sessionId = Guid.Empty;
            using (var item = services.ItemWrapperFactory.WrapFromContext(context))
            {
                if (item != null)
                {
                    // The worker is needed only for the session id. It and the item wrapper are
                    // disposed before the dialog opens.
                    using (var worker = item.CreateSecureAttachmentWorker())
                    {
                        sessionId = worker.PickSessionId();
                    }
                }
            }

            var request = new CustomizeDialogRequest
            {
                SessionId = sessionId,
                Source = source,
                ParentWindow = new NativeWindowInfo { Handle = services.HostInfo.GetWindowHandle(window).ToInt64() },
                Data = new CustomizeDialogData { DownloadCount = current.ExpiresAfterDownloads, ExpiresInDays = current.ExpiresAfterDays, Sender = current.Sender },
            };
            var task = services.UploadFileProcessor.ExecuteWithUploader(s => s.DisplayCustomizePreferences(request));
            // Waits for the dialog task, with its parent rebuilt from the handle sent in the
            // request.
            BasicFormUtils.ExecuteTaskAndWait(task, BasicFormUtils.WindowFromHandle(new IntPtr(request.ParentWindow.Handle)), false);
            var response = task.Result;
            // A null or unsuccessful response leaves the item's preferences untouched and skips
            // the ribbon refresh.
            if (response == null || !response.Success)
            {
                return;
            }

            // All three values are written together, so choosing only a download count also stores
            // the expiry and sender the dialog returned.
            services.ActiveItemProcessor.UpdateCurrentItem(window, itemContext, p =>
            {
                p.ExpiresAfterDownloads = response.Data.DownloadCount;
                p.ExpiresAfterDays = response.Data.ExpiresInDays;
                p.Sender = response.Data.Sender;
            });
            // The drop-downs' value lists are cached with the item; dropping it makes them include the new values.
            _mainLogic.RefreshWindowRibbon(window);
        }
    }
}
