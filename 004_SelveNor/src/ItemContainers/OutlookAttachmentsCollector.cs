using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers {
	/// <summary>
	/// Caches wrappers only for attachments whose secure mark equals collectSecureAttachments. The
	/// cached wrappers are owned here and disposed on reset or Dispose.
	/// </summary>
	internal class OutlookAttachmentsCollector<T> : ComItemWrapper<Attachments> where T : class, IDisposable {
		readonly Func<Attachment, T> _createItem;
		readonly bool _collectSecureAttachments;

		readonly ISecureAttachmentMarkWorker markWorker = CreateAttachmentMarkWorker();
		readonly List<T> attachments = new List<T>();

		public OutlookAttachmentsCollector(Attachments attachments, Func<Attachment, T> createItem, bool collectSecureAttachments) : base(attachments) {
			_createItem = createItem;
			_collectSecureAttachments = collectSecureAttachments;
		}

		public static ISecureAttachmentMarkWorker CreateAttachmentMarkWorker() {
			return ClassFactory.Instance.CreatePolicy<ISecureAttachmentMarkWorker>();
		}
		protected ISecureAttachmentMarkWorker MarkWorker { get { return markWorker; } }
		protected List<T> Attachments { get { return attachments; } }

		/// <summary>
		/// Dispose call on this object disposes all (cached) attachment instances.
		/// </summary>
		protected override void Dispose(bool isDisposing) {
			if (isDisposing) {
				ResetCache();
			}
			base.Dispose(isDisposing);
		}

		/// <summary>
		/// Dispose all cached attachment instances and reset, so that the attachment collection will
		/// be scanned again on the next call accessing attachments.
		/// </summary>
		public void ResetCache() {
			// Iterates a copy, because removing from the list while enumerating it would throw.
			foreach (var a in attachments.ToArray()) {
				a?.Dispose();
				attachments.Remove(a);
			}
			attachmentsScanned = false;
		}

		bool attachmentsScanned;
		/// <summary>
		/// Scan message attachments for attachments of the selected type, and cache the results.
		/// </summary>
		protected void EnsureScanAttachments() {
			if (!attachmentsScanned) {
				var unused = new HashSet<T>();
				try {
					var matches = new HashSet<T>();
					// The COM attachments collection is 1-based.
					for (int i = 1; i <= ComItem.Count; i++) {
						T twrapped = null;
						Attachment at = null;
						try {
							at = ComItem[i];
						}
						catch (System.Runtime.InteropServices.COMException e) {
							// This one COM error code skips the index; any other COM error
							// propagates.
							if (e.ErrorCode != -2147352567) {
								throw;
							}
						}
						if (at != null) {
							twrapped = _createItem(at);
							// Every wrapper counts as unused until the whole scan succeeds. If the
							// scan throws, all wrappers are disposed and attachmentsScanned stays
							// false, so the next access scans again.
							unused.Add(twrapped);
							if (markWorker.IsSecureAttachment(at) == _collectSecureAttachments) {
								matches.Add(twrapped);
							}
						}
					}
					attachments.AddRange(matches);
					unused.RemoveWhere(t => matches.Contains(t));
					attachmentsScanned = true;
				}
				finally {
					// dispose anything not used
					foreach (var u in unused) {
						u.Dispose();
					}
				}
			}
		}

		protected IEnumerable<T> CollectedAttachments { get { EnsureScanAttachments(); return attachments; } }
	}
}
