/*
 * Takes the current Outlook item and, when it has a single recipient, asks the uploader service to
 * create a file request link for that address with the item's subject and body, then puts the link
 * into the message being edited. CreateLinkWithUI builds the request from policy settings and
 * blocks behind a wait UI until the link is returned. InsertFileRequest may wrap the link in a
 * configured template, tries the Word editor first and then SendKeys unless settings forbid it. If
 * neither paste succeeds, the link goes to the clipboard and is shown by DisplayInjectUrl together
 * with any paste errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Mail;
using System.Windows.Forms;
using SelveNor.OutlookModel;
using SelveNor.Settings;
using SelveNor.Wcf;
using Microsoft.Win32;

namespace SelveNor.PluginActions
{
	class ActionInsertFileRequest
	{
		private readonly ISettingsProvider _settingsProvider;
		private readonly IWindowInfoService _windowInfoService;
		private readonly IWindowResolver _windowResolver;
		private readonly ActionServices _actionServices;

		public ActionInsertFileRequest(ActionServices actionServices, IWindowResolver windowResolver, IWindowInfoService windowInfoService, ISettingsProvider settingsProvider)
		{
			_windowResolver = windowResolver;
			_windowInfoService = windowInfoService;
			_settingsProvider = settingsProvider;
			_actionServices = actionServices;
		}

		private string CreateLinkWithUI(IWin32Window nativeWindow, string useAddress, string subject, string plainBody, bool? fileRequestMultiuse, int? fileRequestExpirationDays) {
			var parameters = new FileRequestParameters {
				Recipient = useAddress,
				Subject = subject,
				Message = plainBody,
				SendEmail = false,
				Multiuse = fileRequestMultiuse
			};
			// GetValueOrDefault turns null into 0, so a null, zero or negative setting leaves
			// ExpiresAt unset; a value of 7 gives midnight seven days after today.
			if (fileRequestExpirationDays.GetValueOrDefault() > 0) {
				parameters.ExpiresAt = DateTime.Today.AddDays(fileRequestExpirationDays.Value);
			}
			var task = _actionServices.UploadFileProcessor.ExecuteWithUploader(u => u.CreateFileRequest(parameters, nativeWindow.ToNativeWindowInfo()));
			// The task is waited on under the parent window before Result is read; if the task
			// faulted, reading Result throws an AggregateException.
			BasicFormUtils.ExecuteTaskAndWait(task, nativeWindow, true);
			return task.Result;
		}

		[SuppressMessage("Microsoft.Globalization", "CA1309:UseOrdinalStringComparison", MessageId = "System.String.Replace(System.String,System.String)")]
		public void InsertFileRequest(SelveNor.ItemContainers.IOutlookItemContext contextWrapper)
		{
			var useAddress = default(string);
			var subject = default(string);
			var plainBody = default(string);
			
			object comItem = null;
			try
			{
				comItem = contextWrapper.GetCurrentItem();
				if (comItem != null)
				{
					comItem.EnsureItemSaved();
					EmailRecipientsHelper extractHelper;
					SelveNor.ClassFactory.Create<EmailRecipientsHelper>(out extractHelper);
					useAddress = extractHelper.GetSingleRecipientOfMessage(comItem);
					// Subject and body are copied to strings only when exactly one recipient was
					// found, so they stay usable after the COM item is released below.
					if (!string.IsNullOrEmpty(useAddress))
					{
						dynamic _item = comItem;
						subject = _item.Subject;
						plainBody = _item.Body;
					}
				}
			}
			finally
			{
				comItem.ReleaseComObject();
			}
			// No single recipient means no link is requested and no UI is shown.
			if (string.IsNullOrEmpty(useAddress))
			{
				return;
			}
			var parentWindow = _windowResolver.GetNativeWindow(contextWrapper);
			var settings = _settingsProvider.CurrentSettings;
			string link = CreateLinkWithUI(parentWindow, useAddress, subject, plainBody, 

					settings.GetBoolPolicySetting("FileRequestMultiuse"), 
					settings.GetIntPolicySetting("FileRequestExpirationDays"));
			if (!string.IsNullOrEmpty(link)) {
				string insertTemplate = _settingsProvider.CurrentSettings.InsertFileRequestTemplate;
				if (!string.IsNullOrWhiteSpace(insertTemplate)) {
					// The templated text is kept only if it still contains the link, so a template
					// without %LINK% falls back to the bare link; "Upload here: %LINK%" becomes
					// that sentence ending in the link.
					var newLink = insertTemplate.Replace("%LINK%", link);
					if (newLink.Contains(link))
						link = newLink;
				}

				bool pasteDone = false;
				Exception lastException = null;
				try
				{
					pasteDone = PasteThroughWordApi(contextWrapper, link);
				}
				catch (Exception ex)
				{
					Utils.Trace(ex);
					lastException = ex;
				}
				// SendKeys is tried only when the Word path returned false or threw, and only if
				// settings allow it.
				if (!pasteDone && !_settingsProvider.CurrentSettings.DoNotUseSendKeysToPasteLink) {
					try {
						pasteDone = PasteThroughSendKeys(contextWrapper, link);
					}
					catch (Exception ex) {
						// When both attempts throw, both errors are kept in one AggregateException
						// for the fallback dialog.
						lastException = lastException == null ? ex : new AggregateException(lastException, ex);
					}
				}
				if (!pasteDone) {
					DisplayInjectUrl(link, parentWindow, lastException);
				}
			}
		}

		private void DisplayInjectUrl(string link, IWin32Window wnd, Exception lastException) {
			// BasicFormUtils.SetClipboardText is a plain static method, not an extension
			BasicFormUtils.SetClipboardText(link);
			_actionServices.UploadFileProcessor.ExecuteWithUploader(u => ((IUploaderServiceUI)u).DisplayInjectUrl(new InjectUrlRequest
			{
				Exception = WcfErrorInfo.Create(lastException),
				Url = link,
				ParentWindow = wnd.ToNativeWindowInfo()
			}));
		}

		/// <summary>
		/// Activates the item window, focuses its HTML editor if one is found, and types the link
		/// as keystrokes. Success is judged by re-reading the item body and checking that it
		/// contains the link; SendKeys treats characters such as +, ^, %, ~ and braces as special
		/// keys, so a link containing them fails this check.
		/// </summary>
		private bool PasteThroughSendKeys(SelveNor.ItemContainers.IOutlookItemContext contextWrapper, string insertLink) {
			var activeWindowCom = contextWrapper.WindowContext.ComWindow;
			((dynamic)activeWindowCom).Activate();
			Application.DoEvents();

			var htmlEditor = _windowInfoService?.GetWindowInfo(activeWindowCom)?.GetSubWindow(SubWindowType.HtmlEditor);
			// The null-conditional chain can yield null, which GetValueOrDefault maps to
			// IntPtr.Zero, so focusing is skipped and keys go to whatever has focus.
			if (htmlEditor.GetValueOrDefault() != IntPtr.Zero) {
				NativeMethods.SetFocus(htmlEditor.Value);
				Application.DoEvents();
			}

			SendKeys.SendWait(insertLink);
			Application.DoEvents();
			using (var copyWrapper = _actionServices.ItemWrapperFactory.WrapFromContext(contextWrapper))
			{
				var copyBody = copyWrapper?.TextBody ?? "";
				return copyBody.Contains(insertLink);
			}
		}

		/// <summary>
		/// Inserts the link after the current Word selection and reports true as soon as
		/// InsertAfter returns, without checking the body. Returns false when there is no editor or
		/// selection, and releases all three COM references in every case.
		/// </summary>
		private static bool PasteThroughWordApi(SelveNor.ItemContainers.IOutlookItemContext contextWrapper, string insertLink) {
			dynamic application = null;
			dynamic selection = null;
			dynamic editor = null;
			try
			{
				editor = contextWrapper.GetWordEditor();
				if (editor != null)
				{
					application = editor.Application;
					selection = application.Selection;
					if (selection != null)
					{
						selection.InsertAfter(insertLink);
						return true;
					}
				}
				return false;
			}
			finally
			{
				OutlookComHelper.ReleaseComObjects(editor, application, selection);
			}
		}
	}
}
