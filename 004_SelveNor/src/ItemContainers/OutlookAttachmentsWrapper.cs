using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers {
	/// <summary>
	/// OutlookAttachmentsCollector specialization working with OutlookAttachmentWrapper instances.
	/// </summary>
	internal class OutlookAttachmentsWrapper : OutlookAttachmentsCollector<OutlookAttachmentWrapper>, IOutlookAttachmentsWrapper, System.IDisposable, ICachedContainer {
	    public OutlookAttachmentsWrapper(Attachments attachments)
		: base(attachments, a => new OutlookAttachmentWrapper(a), false) { }
		public IEnumerable<IOutlookAttachmentWrapper> GetAttachments() {
	        return this.CollectedAttachments;
	    }
		/// <summary>
		/// Add file to the end of the attachments.
		/// </summary>
		/// <param name="sourcePath">The file to attach.</param>
		public IOutlookAttachmentWrapper Add(string sourcePath) {
			var cache = Attachments;
			var newItem = new OutlookAttachmentWrapper(this.ComItem.Add(sourcePath, System.Type.Missing, System.Type.Missing, System.Type.Missing));
			// Added to the cache so the new wrapper is disposed along with the collection.
			cache.Add(newItem);
			return newItem;
		}
        /// <summary>
		/// The total size of selected attachments in an Outlook.MailItem.
		/// </summary>
		public int GetTotalAttachmentSize(bool? inlineOnly) {
			// A null inlineOnly counts every attachment; true or false counts only matching ones.
			// With none it gives 0. Sum is checked, so totals beyond int.MaxValue throw
			// OverflowException.
			return (from a in this.GetAttachments()
                    where inlineOnly == null || a.IsInline == inlineOnly.Value
					select a.Size).DefaultIfEmpty().Sum();
		}

		/// <summary>
		/// Determines if the total size of selected attachments in a MailItem exceeds the specified minimum size value.
		/// </summary>
		/// <param name="minSize">The minimum size in bytes.</param>
		/// <returns>Evaluation result.</returns>
		public bool CheckAttachmentsMinSize(bool? inlineOnly, int minSize) {
			// Inclusive: a minSize of 100 with a total of 100 gives true.
			return minSize <= GetTotalAttachmentSize(inlineOnly);
		}
	}
}
