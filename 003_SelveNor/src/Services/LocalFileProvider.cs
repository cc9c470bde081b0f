/*
 * Exposes local files and folders through the file abstractions. The provider wraps a path in a
 * file or directory wrapper and returns null for a null or empty path. The wrappers forward to
 * FileInfo and DirectoryInfo. LocalFileInfo can also find which uploaded attachment matches its
 * file by name, size and checksum.
 */
using SelveNor.Fta;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SelveNor.Services
{
	class LocalDirectoryFileInfo : IDirectoryFileInfo
	{
		private readonly System.IO.DirectoryInfo _info;

		public LocalDirectoryFileInfo(System.IO.DirectoryInfo di) {
			_info = di;
		}

		public bool Exists => _info.Exists;

		public IEnumerable<ILocalFileInfo> GetFiles() {
			foreach (var f in _info.EnumerateFiles()) {
				yield return new LocalFileInfo(f);
			}
		}

		public IEnumerable<ILocalFileInfo> GetFiles(bool recurseFolders, int maxFiles) {
			// Files are enumerated lazily and Take stops after maxFiles, so a large tree is not
			// walked in full. With recurseFolders, every subfolder is searched.
			foreach (var f in _info.EnumerateFiles("*.*", recurseFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Take(maxFiles)) {
				yield return new LocalFileInfo(f);
			}
		}

	}
	class LocalFileInfo : ILocalFileInfo
	{
		private readonly System.IO.FileInfo _fileInfo;

		public LocalFileInfo(System.IO.FileInfo fileInfo) {
			_fileInfo = fileInfo;
		}

		/// <summary>
		/// Only SHA1 and SHA256 get a hasher. For any other value, null means no checksum is
		/// computed.
		/// </summary>
		static System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(Fta.HashAlgorithm algorithm) {
			switch (algorithm) {
				case Fta.HashAlgorithm.SHA1: return System.Security.Cryptography.SHA1.Create();
				case Fta.HashAlgorithm.SHA256: return System.Security.Cryptography.SHA256.Create();
				default: return null;
			}
		}

		public UploadedAttachmentInfo PickAttachment(IEnumerable<UploadedAttachmentInfo> source) {
			if (source == null) throw new ArgumentNullException(nameof(source));
			// Reading Length throws when the file does not exist, before any attachment is
			// examined.
			var fileSize = this._fileInfo.Length;
			foreach (var attachment in source) {
				if (attachment.Size == fileSize && string.Equals(this.FileName, attachment.FileName, StringComparison.Ordinal)) {
					// matching by size and name; 
					string checksum;
					using (var hasher = CreateHashAlgorithm(attachment.HashAlgorithm)) {
						if (hasher == null) {
							// we won't check a checksum this way
							checksum = null;
						} else {
							using (var fileOpen = File.Open(_fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
								// The hash is written as uppercase hex without dashes, so bytes 0A
								// 1F become "0A1F". It is compared case-insensitively below.
								checksum = BitConverter.ToString(hasher.ComputeHash(fileOpen)).Replace("-", string.Empty);
							}
						}
					}
					// does checksum match? (if no checksum, only name and size)
					if (string.Equals(checksum, attachment.Checksum, StringComparison.OrdinalIgnoreCase)) {
						// With no hasher, checksum stays null, and only an attachment whose
						// Checksum is also null matches. The first matching attachment wins.
						return attachment;
					}
				}
			}
			return null;
		}

		public Stream OpenRead() {
			return _fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		public Stream CreateNew() {
			return _fileInfo.Create();
		}

		public bool Exists => _fileInfo.Exists;
		public long Length => _fileInfo.Length;

		public string FileName => _fileInfo.Name;
		public string FilePath => _fileInfo.FullName;
		public string FileExtension => _fileInfo.Extension;
	}

	class LocalFileProvider : ILocalFileProvider
	{
		public ILocalFileInfo GetFile(string sourceFilePath) {
			if (!string.IsNullOrEmpty(sourceFilePath))
				return new LocalFileInfo(new FileInfo(sourceFilePath));
			else
				return null;
		}

		public IDirectoryFileInfo GetDirectory(string sourceDirectoryPath) {
			if (!string.IsNullOrEmpty(sourceDirectoryPath))
				return new LocalDirectoryFileInfo(new System.IO.DirectoryInfo(sourceDirectoryPath));
			else
				return null;
		}

	}

} // end of SelveNor.Services
