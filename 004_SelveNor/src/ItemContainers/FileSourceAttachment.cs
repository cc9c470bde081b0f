using System.IO;

namespace SelveNor.ItemContainers {
	/// <summary>
	/// Attachment that fakes the IOutlookAttachmentWrapper interface, but does not represent an attachment.
	/// Used to "attach" files to email items.
	/// This is annoying, but there is no helper method to directly include a file in an item. You need to
	/// create an attachment and add data manually. Unless you feed a FileSourceAttachment object to
	/// IOutlookMailWrapper.AttachFile().
	/// </summary>
	internal sealed class FileSourceAttachment : IOutlookAttachmentWrapper, System.IDisposable, ISourcePathInfo, IOutlookAttachmentSource {
		/// <summary>
		/// The file is only read. Delete, SaveAsFile and SetData always throw
		/// InvalidOperationException.
		/// </summary>
		readonly FileInfo _file;

		/// <summary>
		/// Creates a "fake attachment" wrapper.
		///
		/// Do not forget to Dispose() the attachment.
		/// </summary>
		/// <param name="file"></param>
		public FileSourceAttachment(FileInfo file) {
			_file = file;
		}

		/// <summary>
		/// Retrieve the file path of the represented file.
		/// </summary>
		public string FilePath { get { return _file.FullName; } }

		Stream _stream;

		/// <summary>
		/// Retrieve, and lazily open, a stream representing the contents of the file.
		/// </summary>
		public Stream Stream {
			get {
				// Opened once and reused until Dispose. FileShare.ReadWrite lets the file be read
				// while another process has it open for writing.
				return _stream ?? (_stream = _file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			}
		}

		/// <summary>
		/// Disposes the stream, if it was opened.
		/// </summary>
		public void Dispose() {
			_stream?.Dispose();
			// Cleared so that a later Stream access opens the file again.
			_stream = null;
		}

		#region Interface implementations
		public string DisplayName { get { return _file.Name; } }
		public string FileName { get { return _file.Name; } }
		public bool IsInline { get { return false; } }
		/// <summary>
		/// The full path is the key, so two instances for the same file share a RecordKey.
		/// </summary>
		public string RecordKey { get { return _file.FullName; } }
		/// <summary>
		/// The length is cast to int, so this value only holds for files under 2 GiB.
		/// </summary>
		public int Size { get { return (int)_file.Length; } }
		public ISourcePathInfo SourcePathInfo { get { return this; } }

		public string Path { get { return _file.FullName; } }
		public bool IsTempPath { get { return false; } }

		public void Delete() {
			throw new System.InvalidOperationException();
		}

		public void SaveAsFile(string filePath) {
			throw new System.InvalidOperationException();
		}

		public byte[] GetData() {
			// Reads the whole file on its own, independent of Stream.
			return File.ReadAllBytes(_file.FullName);
		}

		public void SetData(byte[] value) {
			throw new System.InvalidOperationException();
		}

		public bool MatchesAttachment() {
			return true;
		}

		public void CopyTo(string filePath) {
			// Does not overwrite: FileInfo.CopyTo throws if the target already exists.
			_file.CopyTo(filePath);
		}
		#endregion
	}
}
