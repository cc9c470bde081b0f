using System;
using Microsoft.Office.Interop.Outlook;
using System.IO;
using System.Linq;

namespace SelveNor.ItemContainers {
	/// <summary>
	/// Wraps IOutlookAttachmentWrapper as an IOutlookAttachmentSource.
	/// The Stream is available in this case, because that collects the attachment data on first access.
	/// </summary>
	internal sealed class AttachmentSourceWrapper : IOutlookAttachmentSource, IDisposable {
	    private readonly IOutlookAttachmentWrapper attachment;
		public AttachmentSourceWrapper(IOutlookAttachmentWrapper attachment) {
			this.attachment = attachment;
		}
		/// <summary>
		/// Null when the attachment has no SourcePathInfo.
		/// </summary>
		public string FilePath { get { return attachment.SourcePathInfo?.Path; } }
		public string FileName { get { return attachment.FileName; } }

		public int Size { get { return attachment.Size; } }

		Stream _stream;
		bool dataCollected;
		public Stream Stream {
			get {
				// Data is fetched only on first access. Null or empty data leaves Stream null
				// rather than empty, and it is not fetched again.
				if (!dataCollected) {
					dataCollected = true;
					var data = attachment.GetData();
					if (data != null && data.Any()) {
						_stream = new MemoryStream(data);
					}
				}
				return _stream;
			}
		}

		public void Dispose() {
			// Only the stream is disposed; the wrapped attachment stays with its owner.
			_stream?.Dispose();
		}
		
		public void SaveAsFile(string filePath) {
			attachment.SaveAsFile(filePath);
		}
	}
}
