/*
 * Provides COM helpers and resolves the single recipient a file request is meant for.
 * EnsureItemSaved late-binds to the item, calls Save only when Saved is false, and traces COM
 * failures instead of rethrowing them. SingleRecipientEvaluator tracks addresses
 * case-insensitively in two sets, one for To recipients and one for every recipient, and
 * classifies the result. EmailRecipientsHelper feeds it addresses from SmtpAddressProcessor and
 * stops early on a second distinct To address or a processor warning. It then applies the CC
 * setting and warnings, and returns the single address or null.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
	internal static class OutlookComHelper
	{
		public static void EnsureItemSaved(object comObject)
		{
			try
			{
				dynamic outlookItem = comObject;
				if ((bool)outlookItem.Saved)
				{
					return;
				}
				outlookItem.Save();
			}
			catch (COMException ex)
			{
				Utils.Trace(ex);
			}
		}

		public static void ReleaseComObject(object comObject)
		{
			WindowsUtilities.SafeReleaseComObject(comObject);
		}

		public static void ReleaseComObjects(params object[] comObjects)
		{
			foreach (var obj in comObjects)
			{
				ReleaseComObject(obj);
			}
		}
	}

	class SingleRecipientEvaluator
	{
		readonly System.Collections.Generic.HashSet<string> toAddresses = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		readonly System.Collections.Generic.HashSet<string> toCcBccAddresses = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

		public string SingleAddress()
		{
			// SingleWithCc returns the lone To address even though CC or BCC addresses exist.
			switch (Result)
			{
				case SingleRecipientEvaluationResults.SingleRecipient:
					return toCcBccAddresses.Single();
				case SingleRecipientEvaluationResults.SingleWithCc:
					return toAddresses.Single();
				default:
					return null;
			}
		}

		public bool AddRecipient(string address, OlMailRecipientType type)
		{
			toCcBccAddresses.Add(address);

			// Returns false only when a new distinct To address pushes the count past one. For
			// example, To a then To b makes the second call false, while repeating To a stays
			// true.
			if (!(type == OlMailRecipientType.olBCC || type == OlMailRecipientType.olCC))
			{
				if (toAddresses.Add(address))
				{
					if (toAddresses.Count > 1)
					{
						return false;
					}
				}
			}

			return true;
		}

		public SingleRecipientEvaluationResults Result
		{
			get
			{
				// Checks run in order: no addresses, one address overall, one To among several,
				// otherwise multiple. To a with CC b gives SingleWithCc, while CC b with CC c
				// gives MultipleRecipients because toAddresses is empty.
				if (toCcBccAddresses.Count == 0)
				{
					return SingleRecipientEvaluationResults.NoRecipients;
				}
				if (toCcBccAddresses.Count == 1)
				{
					return SingleRecipientEvaluationResults.SingleRecipient;
				}
				if (toAddresses.Count == 1)
				{
					return SingleRecipientEvaluationResults.SingleWithCc;
				}
				return SingleRecipientEvaluationResults.MultipleRecipients;
			}
		}
	}

	class EmailRecipientsHelper
	{
		readonly IUiHelper _uiHelper;
		readonly SelveNor.Settings.ISettingsProvider _settingsProvider;
		readonly SmtpAddressProcessor _addressProcessor;

		public EmailRecipientsHelper(
			IUiHelper uiHelper,
			SelveNor.Settings.ISettingsProvider settingsProvider,
			SmtpAddressProcessor addressProcessor)
		{
			_uiHelper = uiHelper;
			_settingsProvider = settingsProvider;
			_addressProcessor = addressProcessor;
		}

		public string GetSingleRecipientOfMessage(object comObject)
		{
			SingleRecipientEvaluator evaluator = new SingleRecipientEvaluator();
			bool cancelled = false;

			// The flag is reset before collection and before each recipient, so it reflects only
			// the latest GetAddresses call.
			_addressProcessor.WarnedOnFailure = false;

			var recipients = _addressProcessor.GetRecipients(comObject, true);

			foreach (var recipientAndType in recipients)
			{
				_addressProcessor.WarnedOnFailure = false;

				var currentResults = _addressProcessor.GetAddresses(recipientAndType.Key);

				foreach (var address in currentResults)
				{
					// Stops at the first address that adds a second distinct To or that follows a
					// processor warning; cancelled then makes the result null.
					if (!evaluator.AddRecipient(address, recipientAndType.Value) || _addressProcessor.WarnedOnFailure)
					{
						cancelled = true;
						break;
					}
				}

				if (cancelled)
				{
					break;
				}
			}

			var showMultipleRecipientsWarning = true;

			switch (evaluator.Result)
			{
				case SingleRecipientEvaluationResults.SingleRecipient:
					showMultipleRecipientsWarning = false;
					break;
				case SingleRecipientEvaluationResults.SingleWithCc:
					// Default and Warn ask OK/Cancel, and Cancel cancels. Abort only clears the
					// warning flag, leaving cancelled unchanged. Modes not listed keep the flag
					// set.
					switch (_settingsProvider.CurrentSettings.FileRequestCcRecipientsMode)
					{
						case SelveNor.Settings.FileRequestCcRecipientsMode.Default:
						case SelveNor.Settings.FileRequestCcRecipientsMode.Warn:
							showMultipleRecipientsWarning = false;
							if (BasicFormUtils.ShowOkCancel(null, AddinResources.WarnSingleAddressFileRequest))
							{
								break;
							}
							cancelled = true;
							break;
						case SelveNor.Settings.FileRequestCcRecipientsMode.Abort:
							showMultipleRecipientsWarning = false;
							break;
					}

					break;
			}

			// The generic warning appears unless the processor already warned or a case above
			// cleared the flag, so NoRecipients and MultipleRecipients results show it.
			if (!(_addressProcessor.WarnedOnFailure || !showMultipleRecipientsWarning))
			{
				_uiHelper.UiShowWarning(Utils.Messages.FileRequestNeedsSingleRecipient);
			}

			// Returns null when cancelled; otherwise SingleAddress, which is itself null for
			// NoRecipients and MultipleRecipients.
			return cancelled ? null : evaluator.SingleAddress();
		}
	}
}
