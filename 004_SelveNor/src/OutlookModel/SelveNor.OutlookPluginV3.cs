using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MapiWrapper2;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using Exception = System.Exception;

namespace SelveNor.OutlookModel
{
	internal class SmtpAddressProcessor
	{
		public bool UsePrimarySmtpAddressFirst { get; set; }

		private static string[] GetMyAddresses(NameSpace session, object mapiObject)
		{
			var mapiWrapper = new MapiUnmanagedWrapper();

			return mapiWrapper.GetMyAddresses(session, mapiObject);
		}

		#region Private Methods

		/// <summary>
		/// Result bundle.
		/// </summary>
		private struct CallResult
		{
			public bool Success { get; set; }
			public object Result { get; set; }
		}

		private static CallResult RunGetProperty(ComItemWrapper<PropertyAccessor> propertyAccessorWrapper, string propId, string errDescription)
		{
			var acc = propertyAccessorWrapper?.Unwrap();
			if (acc != null)
			{
				try
				{
					// Success with a null Result is possible and still stops the fallback to the
					// recipient.
					return new CallResult
						   {
							   Success = true,
							   Result = acc.GetProperty(propId),
						   };
				}
				catch (Exception ex)
				{
					Utils.TraceError(Utils.Format("Cannot getproperty {0} via property accessor of {2}; error is {1}", propId, ex.ToString(), errDescription));
				}
			}

			return new CallResult()
			{
				Success = false
			};
		}

		/// <summary>
		/// This is presumably the most effective way to work with properties, along the lines of `AddressEntry.PropertyAccessor.GetProperty()`
		/// </summary>
		private static object getPropertyViaAccessor(ComItemWrapper<PropertyAccessor> addressEntryPropertyAccessor, ComItemWrapper<PropertyAccessor> recipientPropertyAccessor, string propID)
		{
			var r = RunGetProperty(addressEntryPropertyAccessor, propID, "address entry");
			// The recipient accessor is tried only when the entry's call failed, not when it
			// returned null.
			if (!r.Success)
			{
				r = RunGetProperty(recipientPropertyAccessor, propID, "recipient");
			}

			return r.Result;
		}

		/// <summary>
		/// Enumerate addresses from AddressEntry members.
		/// </summary>
		///
		/// <param name="addressEntry"> AddressEntry to process. </param>
		///
		/// <returns> Enumeration. </returns>
		protected IEnumerable<string> GetAddressesFromDistributionListAddressEntryMembers(AddressEntry addressEntry)
		{
			var ae = addressEntry.Members;

			if (ae != null)
			{
				var itm = ae.GetFirst();
				try
				{
					while (itm != null)
					{
						// Members are expanded recursively without a recipient, so nested lists
						// are expanded too.
						foreach (var adr in GetAddresses(itm, null))
						{
							yield return adr;
						}

						// The next member is fetched before the current one is released.
						var next = ae.GetNext();
						OutlookComHelper.ReleaseComObject(itm);
						itm = next;
					}
				}
				finally
				{
					// Releases the member held when the consumer stops early, plus the Members
					// collection.
					OutlookComHelper.ReleaseComObjects(itm, ae);
				}
			}
		}

		/// <summary>
		/// Enumerate recipients.
		/// </summary>
		///
		/// <param name="itemObj"> The COM object. </param>
		/// <param name="omitSender">	True to omit, false to include the sender. </param>
		///
		/// <returns>
		/// An enumeration of {recipient,type} pairs, one for each recipient.
		/// </returns>
		public IEnumerable<KeyValuePair<Recipient, OlMailRecipientType>> GetRecipients(dynamic itemObj, bool omitSender)
		{
			Recipients recipients = (Recipients)itemObj.Recipients;
			try
			{
				// Recipients is 1-based.
				for (int idx = 1; idx <= recipients.Count; idx++)
				{
					var itm = recipients[idx];
					try
					{
						var type = (OlMailRecipientType)itm.Type;
						if (type == OlMailRecipientType.olOriginator && omitSender)
						{
							continue;
						}

						// The recipient is released once the consumer moves on, so it must not be
						// kept past that step.
						yield return new KeyValuePair<Recipient, OlMailRecipientType>(itm, type);
					}
					finally
					{
						OutlookComHelper.ReleaseComObject(itm);
					}
				}
			}
			finally
			{
				OutlookComHelper.ReleaseComObject(recipients);
			}
		}

		private bool warnedOnDistributionList;
		private IWin32Window _parentWindow;

		protected virtual IEnumerable<string> GetAddresses(AddressEntry addressEntry, Recipient r)
		{
			bool isDistList;
			// The worker only classifies the entry and is disposed before expansion.
			using (var worker = new ProcessorWorker(this, addressEntry, r))
			{
				isDistList = worker.IsDistList();
			}

			// A list found by user type or by property is expanded even when its Type is not
			// "MAPIPDL".
			switch (isDistList ? "MAPIPDL" : addressEntry.Type)
			{
				case "MAPIPDL":
					foreach (var v in GetAddressesFromDistributionList(addressEntry))
					{
						yield return v;
						// NeedStop is checked after each address, so cancelling inside a nested
						// list also ends the outer one.
						if (NeedStop) break;
					}

					break;

				case "EX":
					foreach (var v in GetAddressesFromExchangeAddress(addressEntry, r))
					{
						yield return v;
						if (NeedStop) break;
					}

					break;

				default:
					yield return addressEntry.Address;
					break;
			}
		}

		public IEnumerable<string> GetAddresses(Recipient recipient)
		{
			AddressEntry aEntry = recipient.AddressEntry;
			try
			{
				foreach (string vl in GetAddresses(aEntry, recipient))
				{
					yield return vl;
				}
			}
			finally
			{
				OutlookComHelper.ReleaseComObject(aEntry);
			}
		}

		public IEnumerable<string> ResolveSenderEmailAddress(dynamic itemObj)
		{
			using (ComItemWrapper<_Account> accWrapper = ComItemWrapper.Wrap(() => (_Account)itemObj.SendUsingAccount))
			{
				foreach (string v in ResolveSenderEmailAddress(accWrapper.ComItem))
				{
					yield return v;
				}
			}
		}

		public IEnumerable<string> ResolveSenderEmailAddress(_Account comAccount)
		{
			Recipient comUser = null;
			try
			{
				// SendUsingAccount can be null, in which case nothing is yielded.
				if (comAccount != null)
				{
					string val = comAccount.SmtpAddress;
					// The account address comes first, then the current user's; the same address
					// can appear in both.
					if (!string.IsNullOrEmpty(val))
					{
						Utils.TraceVerbose("Resolving SendUserAccount.SmtpAddress=" + val);
						yield return val;
					}

					comUser = comAccount.CurrentUser;
					if (comUser != null)
					{
						foreach (string v in GetAddresses(comUser))
						{
							Utils.TraceVerbose("Resolving SendUserAccount.CurrentUser=" + v);
							yield return v;
						}
					}
				}
			}
			finally
			{
				OutlookComHelper.ReleaseComObject(comUser);
			}
		}

		private static string GetSmtpAddress(ComItemWrapper<PropertyAccessor> addressEntryPropertyAccessor, ComItemWrapper<PropertyAccessor> recipientPropertyAccessor, ComItemWrapper<object> obj)
		{
			// A non-string result falls back to the MAPI object.
			var prAcc = getPropertyViaAccessor(addressEntryPropertyAccessor, recipientPropertyAccessor, "http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
			if (prAcc != null)
			{
				return prAcc;
			}

			return MAPIComHelper.GetMAPIProperty(obj?.Unwrap(), 0x39FE001Eu);
		}

		private static long GetMAPIPropertyLong(ComItemWrapper<PropertyAccessor> addressEntryPropertyAccessor, ComItemWrapper<PropertyAccessor> recipientPropertyAccessor, ComItemWrapper<object> obj, uint propId)
		{
			const string nsPrefix = "http://schemas.microsoft.com/mapi/proptag/0x";
			// For 0x0FFE0003u this builds ".../proptag/0x0FFE0003", with eight uppercase hex
			// digits.
			var propIdStr = nsPrefix + propId.ToString("X8", CultureInfo.InvariantCulture);
			var prAcc = getPropertyViaAccessor(addressEntryPropertyAccessor, recipientPropertyAccessor, propIdStr);
			if (prAcc != null)
			{
				try
				{
					var v = Convert.ToInt64(prAcc, CultureInfo.InvariantCulture);
					// Zero counts as no value and falls through to the MAPI read, like a failed
					// conversion.
					if (v != 0L)
					{
						return v;
					}
				}
				catch
				{
					// if we can't convert property value to long - let's just check MAPI property now
				}
			}

			return MAPIComHelper.GetMAPIPropertyLong(obj?.Unwrap(), propId, 0);
		}

		protected IEnumerable<string> GetAddressesFromExchangeAddress(AddressEntry addressEntry, Recipient r)
		{
			using (var worker = new ProcessorWorker(this, addressEntry, r))
			{
				foreach (var v in worker.Run())
				{
					yield return v;
				}
			}
		}

		private sealed class ProcessorWorker : IDisposable
		{
			private readonly ComItemWrapper<PropertyAccessor> addressEntryPropertyAccessorWrapper;
			private readonly ComItemWrapper<PropertyAccessor> recipientPropertyAccessorWrapper;
			private readonly ComItemWrapper<object> addressEntryMAPIObjectWrapper;
			private readonly AddressEntry addressEntry;
			private Exception tryEx;
			private readonly SmtpAddressProcessor _parent;

			/// <summary>
			/// Releases only the wrappers; the address entry belongs to the caller.
			/// </summary>
			public void Dispose()
			{
				addressEntryPropertyAccessorWrapper?.Dispose();
				recipientPropertyAccessorWrapper?.Dispose();
				addressEntryMAPIObjectWrapper?.Dispose();
			}

			public ProcessorWorker(SmtpAddressProcessor parent, AddressEntry addressEntry, Recipient recipient)
			{
				_parent = parent;

				this.addressEntry = addressEntry;
				addressEntryPropertyAccessorWrapper = ComItemWrapper.Wrap(() => addressEntry?.PropertyAccessor);
				recipientPropertyAccessorWrapper = ComItemWrapper.Wrap(() => recipient?.PropertyAccessor);
				addressEntryMAPIObjectWrapper = ComItemWrapper.Wrap(() => addressEntry.MAPIOBJECT);
			}

			/// <summary>
			/// Report whether this instance is a distribution list
			/// </summary>
			///
			/// <returns>
			/// A bool.
			/// </returns>
			public bool IsDistList()
			{
				switch (addressEntry.AddressEntryUserType)
				{
					case OlAddressEntryUserType.olExchangeDistributionListAddressEntry:
					case OlAddressEntryUserType.olOutlookDistributionListAddressEntry:
						return true;
				}

				// Entries whose property reads 8 are also treated as lists; a missing, zero or
				// unconvertible value means not a list.
				return GetMAPIPropertyLong(addressEntryPropertyAccessorWrapper, recipientPropertyAccessorWrapper, addressEntryMAPIObjectWrapper, 0x0FFE0003u) == 8L;
			}

			public IEnumerable<string> Run()
			{
				string prAddr = null;
				try
				{
					// The primary address is tried up front only when the flag is set; an error is
					// stored instead of thrown.
					if (_parent.UsePrimarySmtpAddressFirst)
					{
						prAddr = GetSmtpAddress(addressEntryPropertyAccessorWrapper, recipientPropertyAccessorWrapper, addressEntryMAPIObjectWrapper);
					}
				}
				catch (Exception ex)
				{
					tryEx = ex;
				}

				if (IsDistList())
				{
					// report primary (if any) first
					if (!string.IsNullOrEmpty(prAddr))
					{
						yield return prAddr;
					}

					var addressesCollected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					var unableToEnumerate = false;

					// first, let's see if we can enumerate through distribution list through COM API
					// (which we should normally prefer since pr accessor handles only up to 1024 entries in a DL)
					IEnumerator<string> addressEnumerator = null;
					try
					{
						addressEnumerator = _parent.GetAddressesFromDistributionList(addressEntry).GetEnumerator();
						bool endOfListFound = false;
						// ReSharper disable once LoopVariableIsNeverChangedInsideLoop
						while (!endOfListFound)
						{
							string nextAddr = null;
							try
							{
								// A COMException from MoveNext ends COM enumeration and forces the
								// property fallback below.
								if (!addressEnumerator.MoveNext())
								{
									endOfListFound = true;
								}
							}
							catch(COMException ex)
							{
								// some distribution lists can't be processed through COM at all thanks to Exchange not being able to expand and resolve them

								endOfListFound = true;
								unableToEnumerate = true;
								string addrName;
								try
								{
									addrName = addressEntry.Name ?? "";
								}
								catch
								{
									addrName = "(unknown)";
								}

								// The set is static and ignores case, so each list name is traced
								// only once per process, whatever instance meets it.
								if (notifiedUnableToEnumerateDistributionList.Add(addrName))
								{
									Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Unable to enumerate members of distribution list {0} through COM, falling back to use Exchange properties. Error code is {1:X8}: {2}", 
										addrName,
										ex.ErrorCode,
										ex.Message
									));
								}
							}

							if (!endOfListFound)
							{
								try
								{
									// If Current throws, that member is skipped and enumeration
									// goes on.
									nextAddr = addressEnumerator.Current;
								}
								catch (COMException)
								{
									// Current can also throw COMException for some reason
								}

								if (!string.IsNullOrEmpty(nextAddr) && addressesCollected.Add(nextAddr))
								{
									yield return nextAddr;
								}
							}
						}
					}
					finally
					{
						addressEnumerator?.Dispose();
					}

					// now, if we were unable to enumerate in any way, we will try to use Exchange property accessors
					// as a last resort, we will also try this if no addresses were found through COM iteration
					if (addressesCollected.Count == 0 || unableToEnumerate)
					{
						foreach (var adr in FindAddressesThroughPropertyAccessors())
						{
							if(addressesCollected.Add(adr))
								yield return adr;
						}
					}
				}
				else
				{
					if (string.IsNullOrEmpty(prAddr))
					{
						// For a single entry only the first proxy address is used.
						prAddr = FindAddressesThroughPropertyAccessors().FirstOrDefault();
					}

					if (string.IsNullOrEmpty(prAddr))
					{
						try
						{
							prAddr = GetSmtpAddress(addressEntryPropertyAccessorWrapper, recipientPropertyAccessorWrapper, addressEntryMAPIObjectWrapper);
						}
						catch (Exception ex)
						{
							prAddr = Regex.Match(addressEntry.Name, @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,13})").Value;
							if (string.IsNullOrEmpty(prAddr))
							{
								_parent.ShowException(ex, addressEntry);
								prAddr = null;
							}
						}

						if (!string.IsNullOrEmpty(prAddr))
						{
							yield return prAddr;
						}
						else if (tryEx != null)
						{
							// The stored error is shown only when no address came from any source.
							_parent.ShowException(tryEx, addressEntry);
						}
					}
					else
					{
						yield return prAddr;
					}
				}
			}

			private static readonly HashSet<string> notifiedUnableToEnumerateDistributionList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			private IEnumerable<string> FindAddressesThroughPropertyAccessors()
			{
				// below arrays seem to be correct, since PR_EMS_AB_PROXY_ADDRESSES lists all other addresses
				// forall distribution list exchange entries, if you're having problems, check that AB matches how AB
				// on full exchange looks like
				string[] allAddresses;
				try
				{
					allAddresses = (string[]) getPropertyViaAccessor(addressEntryPropertyAccessorWrapper, recipientPropertyAccessorWrapper, "http://schemas.microsoft.com/mapi/proptag/0x800F101E");
				}
				catch (Exception ex)
				{
					// Only the first error is kept for the later warning.
					if (tryEx == null)
					{
						tryEx = ex;
					}

					allAddresses = null;
				}

				// Fallback order: proxy addresses via accessor, then the single string property,
				// then the MAPI proxy array, which is read only when the string gave no address.
				if (allAddresses == null)
				{
					// there can also be similar property holding SMTP addresses, although it's a one passed through trasport headers
					string propVal = null;
					try
					{
						propVal = getPropertyViaAccessor(addressEntryPropertyAccessorWrapper, recipientPropertyAccessorWrapper, "http://schemas.microsoft.com/mapi/proptag/0x3A13001E") as string;
					}
					catch
					{
						// ignore
					}

					if (!string.IsNullOrEmpty(propVal))
					{
						// Only the first address-like match is kept; a value with none yields
						// nothing.
						propVal = Regex.Match(propVal, @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,13})").Value;
					}

					if (!string.IsNullOrEmpty(propVal))
					{
						yield return propVal;
					}
					else
					{
						try
						{
							allAddresses = MAPIComHelper.GetMAPIPropertyArray(addressEntryMAPIObjectWrapper?.Unwrap(), 0x800F101Eu); // and the last resort
						}
						catch (Exception ex)
						{
							if (tryEx == null)
							{
								tryEx = ex;
							}
						}
					}
				}

				// ReSharper disable once InvertIf
				if (allAddresses != null)
				{
					// with invariant comparer we gain better ability to match SMTP: prefix
					// with invariant case insensitive comparer we can match more e-mails but risk getting some unconventional results
					// the latter is the default, since often we need it (such as when constructing a DL based on exchange questionnaire)
					// we lose email address valid for different locales but what we gain seems to be more important
					var reportedAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					// The first pass yields entries with the exact "SMTP:" prefix before any other
					// casing, and the second adds the rest; reportedAddresses keeps the first
					// pass's addresses from being yielded twice.
					foreach (var comparer in Utils.AsEnumerable(StringComparison.InvariantCulture, StringComparison.InvariantCultureIgnoreCase))
					{ 
						foreach (var adr in allAddresses)
						{
							if (adr.StartsWith("SMTP:", comparer))
							{
								string addrFound = adr.Substring("SMTP:".Length).Trim();
								if (reportedAddresses.Add(addrFound))
								{
									yield return addrFound;
								}
							}
						}
					}
				}
			}
		}

		#endregion

		#region WarnedOnFailure

		public bool WarnedOnFailure { get; set; }

		private void ShowException(Exception ex, AddressEntry addressEntry)
		{
			// The failure warning is shown only once until WarnedOnFailure is cleared.
			if (!WarnedOnFailure)
			{
				WarnedOnFailure = true;
				BasicFormUtils.ShowEx(Utils.Format(Utils.Messages.AddressEntryProcessingError, addressEntry.Name, ex.Message));
			}
		}

		/// <summary>
		/// Re-arms the list confirmation and clears NeedStop before a new run; WarnedOnFailure is
		/// left as it is.
		/// </summary>
		public void ResetWarnings(IWin32Window parentWindow)
		{
			warnedOnDistributionList = false;
			_parentWindow = parentWindow;
			NeedStop = false;
		}
		public bool NeedStop { get; set; }

		#endregion
		/// <summary>
		/// Enumerate addresses from distribution list accessible via AddressEntry.
		/// </summary>
		///
		/// <param name="addressEntry"> AddressEntry to process. </param>
		///
		/// <returns> Enumeration. </returns>
		protected IEnumerable<string> GetAddressesFromDistributionList(AddressEntry addressEntry)
		{
			// Asked once per ResetWarnings. With no parent window no prompt is shown and expansion
			// goes ahead; Cancel sets NeedStop, which also ends the loops in GetAddresses.
			if (!warnedOnDistributionList)
			{
				if (_parentWindow != null)
				{
					if (MessageBox.Show(_parentWindow, string.Format(CultureInfo.InvariantCulture, AddinResources.PleaseConfirmSendToDistributionList, addressEntry.Name), AddinModule.CurrentInstance.AddinName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) !=
						System.Windows.Forms.DialogResult.OK)
					{
						NeedStop = true;
					}
					else
						warnedOnDistributionList = true;
				}
			}
			
			if(!NeedStop)
			{
				string[] myAddresses = null;

				var session = AddinModule.CurrentInstance.OutlookApp.GetNamespace("MAPI");
				bool useUpnGetADAddresses;
				object mapiObj = null;
				try
				{
					mapiObj = addressEntry.MAPIOBJECT;
					myAddresses = GetMyAddresses(session, addressEntry.MAPIOBJECT);

					// An empty result or a failure falls back to walking Members through COM.
					useUpnGetADAddresses = myAddresses == null || myAddresses.Length == 0;
				}
				catch
				{
					useUpnGetADAddresses = true;
				}
				finally
				{
					OutlookComHelper.ReleaseComObjects(session, mapiObj);
				}

				if (useUpnGetADAddresses)
				{
					foreach (var a in GetAddressesFromDistributionListAddressEntryMembers(addressEntry))
					{
						yield return a;
					}
				}

				if (myAddresses != null)
				{
					// 1. Now return actually enumerated list - by taking the odd entries: HttpUtility.UrlEncode(string.Format("{0}:{1}", ent.Type, ent.Address)));
					int adrMax = myAddresses.Length;
					// The array holds pairs, type at even and address at odd indexes, so an odd
					// length is cut by one to keep adrIdx + 1 in range; for a length of 5, adrMax
					// is 4 and indexes 1 and 3 are read.
					if ((adrMax & 0x1) == 0x1)
					{
						adrMax--;
					}

					for (int adrIdx = 0; adrIdx < adrMax; adrIdx += 2)
					{
						var val = myAddresses[adrIdx + 1];
						if (!string.IsNullOrEmpty(val))
						{
							yield return val;
						}
					}
				}
			}
		}

		public static string ExtractDomainFromEmail(string email)
		{
			return EmailDomainHelper.ExtractDomainFromEmail(email);
		}

		public static bool IsLikelySharedEmailDomain(string domain)
		{
			return EmailDomainHelper.IsLikelySharedEmailDomain(domain);
		}
	}
}
