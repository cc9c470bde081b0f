/*
 * Pairs an Outlook attachment with a readable data source. The attachment constructor wraps the
 * attachment in an AttachmentSourceWrapper. GetName tries DisplayName and then the source's
 * FileName, with each read passed through Utils.ExecuteAndLogError and falling back to an empty
 * string.
 */
using System;

namespace SelveNor.ItemContainers {
	internal sealed class OutlookAttachmentData : IDisposable {
		public IOutlookAttachmentWrapper Attachment { get; private set; }
		public IOutlookAttachmentSource DataSource { get; private set; }

		public string GetName() {
			string name = Utils.ExecuteAndLogError(() => Attachment?.DisplayName, string.Empty);
			if (string.IsNullOrEmpty(name)) {
				name = Utils.ExecuteAndLogError(() => DataSource?.FileName, string.Empty);
			}
			return name;
		}

		public OutlookAttachmentData(IOutlookAttachmentWrapper attachment) {
			Attachment = attachment;
			DataSource = new AttachmentSourceWrapper(attachment);
		}

		/// <summary>
		/// Attachment stays null here, so GetName falls back to DataSource.
		/// </summary>
		public OutlookAttachmentData(IOutlookAttachmentSource dataSource) {
			DataSource = dataSource;
		}

		/// <summary>
		/// Disposes data source, not the source attachments.
		///
		/// <seealso cref="OutlookAttachmentData.Attachment"/>
		/// </summary>
		public void Dispose() {
			DataSource.Dispose();
		}
	}
}
