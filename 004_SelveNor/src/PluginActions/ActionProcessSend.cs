/*
 * Decides whether an Outlook send goes ahead: true lets the send proceed, false cancels it.
 * ProcessSend logs the call and routes ProcessSendInner through the UI executor, which reports
 * errors. The inner method wraps the item, refreshes settings and drives a SendItemProcessor
 * through private-mode confirmation, attaching, address collection, body capture and an upload
 * awaited in a cancellable dialog, then replaces the HTML body. Each failed step cancels the send,
 * and preferences are written back in a finally block whenever the processor flags them as
 * changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Windows.Forms;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using SelveNor.Settings;
using SelveNor.Wcf;
using MapiWrapper2;
using SelveNor.ItemContainers;
using static SelveNor.Utils;
using WinFormPoint = System.Drawing.Point;

namespace SelveNor.PluginActions
{
	class ActionProcessSend
	{
		private readonly ActionServices _actionServices;
		private readonly IHostInfo _hostInfo;
		private readonly IWindowResolver _windowResolver;
		private readonly ISettingsProvider _settingsProvider;
		private readonly MainLogic _mainLogic;

		private IExecutorHelper UiExecutorHelper => _actionServices.UiExecutorHelper;

		public ActionProcessSend(ActionServices actionServices,  IHostInfo hostInfo,  IWindowResolver windowResolver, ISettingsProvider settingsProvider, MainLogic mainLogic)
		{
			_actionServices = actionServices;
			_hostInfo = hostInfo;
			_windowResolver = windowResolver;
			_settingsProvider = settingsProvider;
			_mainLogic = mainLogic;
		}

		[SuppressMessage("Microsoft.MSInternal", "CA908:AvoidTypesAndMethodsNotFoundInSilverlightOrPhone", Justification = "It is a flag in this method, safe")]
		public bool ProcessSend(object comItem, IOutlookWindowContext activeWindow) {
			using (VerboseActionLogger($"{nameof(ProcessSend)}"))
			{
				return UiExecutorHelper.ExecuteAndNotifyError<bool>(() => ProcessSendInner(comItem, activeWindow));
			}
		}

		/// <summary>
		/// Passed as a delegate to EmailTextInjection, so the branded suppressed-body text is built
		/// only when that class calls it.
		/// </summary>
		private static string DefaultSuppressedBodyText() 
		{
			var ribbonWorker = new UpdateRibbonResourceWorker();
			return ribbonWorker.ApplyBranding(AddinResources.MessageBodySuppressed);
		}

		private bool ProcessSendInner(object comItem, IOutlookWindowContext activeWindow) {

			using (var outlookItem = _actionServices.ItemWrapperFactory.WrapOutlookComObject(comItem, false)) 
			{
				if (!outlookItem.IsSupported)
				{
					return true; // not supported, allow the event
				}
				// Settings are refreshed on every send so that policy changes made since the last
				// send take effect.
				_settingsProvider.Refresh();
				var settings = _settingsProvider.CurrentSettings;

				using (var processor = new SendItemProcessor(outlookItem, _actionServices.ActiveItemProcessor, _actionServices.UploadFileProcessor, _actionServices.TempFolder, _hostInfo, settings)) 
				{
					if (!processor.IsSupported)
					{
						return true; // not supported, allow the event
					}
					ClassFactory.Instance.Buildup(processor, false);

					try
					{
						if (! _mainLogic.ConfirmPrivateMessageMode(processor)) {
							return false; // cancel
						}
						// The mode chosen during confirmation is saved here and written back onto
						// Preferences before the upload.
						var privateMessageMode = processor.Preferences.PrivateMessageMode;
						processor.VisualAttachmentSelector.CancelAllowed = true;

						processor.AttachAllIfNecessary();
						if (processor.CancelRequested) {
							return false; // cancel, we're done
						}

						bool needConfirmPrivateMode = false;
						// Without secure attachments, a normal send passes untouched; private mode
						// still continues, but flags the body itself to be saved and uploaded
						// below.
						if (!processor.SecureAttachmentWorker.HasSecureAttachments()) {
							if (!privateMessageMode)
								return true; // nothing to do, allow the event:
							needConfirmPrivateMode = true;
						}

						if (!_mainLogic.FixExpirationDownload(processor))
							return false;

						if (!_mainLogic.RunCollectAddresses(comItem, processor))
							return false;

						// An empty recipient list is reported to the user and cancels the send
						// rather than uploading for nobody.
						if (processor.DetectNoRecipients()) {
							this._mainLogic.UiNotifyError(Messages.NoRecipientsSpecified);
							return false;
						}
						if (processor.CancelRequested)
							return false;

						var uploadTextProcessor = new EmailTextInjection(outlookItem, DefaultSuppressedBodyText);

						ClassFactory.Instance.Buildup(uploadTextProcessor, false);
						uploadTextProcessor.CollectItemBody(privateMessageMode, settings);

						if (needConfirmPrivateMode) 
						{
							processor.SaveEmailBody(_actionServices.UploadFileProcessor, () => uploadTextProcessor.HtmlBody);
							processor.ForceUploadAttachments();
						}

						// An unset TraceChangingBody policy counts as false.
						processor.TraceHtmlBodyChange = settings.GetBoolPolicySetting("TraceChangingBody") ?? default(bool);
						processor.HtmlBody = uploadTextProcessor.HtmlBody;
						processor.Subject = outlookItem.Subject;
						// This session id also filters the progress dialog that WaitForUpload
						// shows after an upload error.
						processor.SessionId = processor.SecureAttachmentWorker.PickSessionId();
						processor.Preferences.PrivateMessageMode = privateMessageMode;

						if (!WaitForUpload(processor, activeWindow))
							return false;

						if (processor.CancelRequested)
							return false;

						// Once the body is replaced, secure attachments are cleared and the item
						// saved; the send is allowed only if no secure attachments remain.
						if (processor.ReplaceHtmlBody()) 
						{
							processor.ClearSecureAttachments();
							outlookItem.Save();
						}

						return !processor.HasSecureAttachments();
					}
					finally 
					{
						if (processor.NeedUpdatePreferences) {
							processor.UpdatePreferences();
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs StartSendEmail as a cancellable task behind a wait dialog owned by the item's
		/// window; InitTask must receive the token before Start. User cancellation returns false.
		/// On an upload error, the upload progress dialog for this session is shown through a
		/// second wait dialog. Its window result, or null if that dialog was cancelled or failed,
		/// is passed with the error to UiNotifyError, and false is returned. If showing the dialog
		/// throws, that exception is logged and the upload error is rethrown.
		/// </summary>
		private bool WaitForUpload(SendItemProcessor processor, IOutlookWindowContext activeWindow) {
			Exception ex = null;
			var wnd = _windowResolver.GetNativeWindowForComWindow(activeWindow?.ComWindow);
			using (var waitCancel = new TaskWaitCancellable()) {
				using (var dlg = BasicFormUtils.CreateWaitDialog()) {
					processor.InitTask(waitCancel.Token);
					waitCancel.Start(processor.StartSendEmail);
					dlg.SetCompleted(waitCancel);
					dlg.ShowDialog(wnd);
					if (dlg.IsCanceled)
						return false;
					ex = dlg.RunException;
				}
			}

			if (ex != null)
			{
				// Ok, the error.  Let's look what is retrieved.
				try
				{
					var nativeWindow = wnd.ToNativeWindowInfo();
					var filterOptions = new UploadFilterOptions {
						ErrorsOnly = false,
						SessionId = processor.SessionId
					};
					using (var tt = TaskWaitCancellable.Create(() => _actionServices.UploadFileProcessor.ExecuteWithUploader(s => ((IUploaderServiceUI)s).DisplayUploadProgressDialog(nativeWindow, filterOptions))))
					{
						NativeWindowInfo dlgResult = null;
						using (var dlg = BasicFormUtils.CreateWaitDialog())
						{
							dlg.SetCompleted(tt);
							dlg.ShowDialog(wnd);
							if (!dlg.IsCanceled && dlg.RunException == null)
								dlgResult = tt.Result;
						}

						_actionServices.UiHelper.UiNotifyError(dlgResult, ex);
					}
				}
				catch (Exception lex)
				{
					Utils.LogError(lex);
					throw ex;
				}
				return false;
			}
			return true;
		}
	}
}
