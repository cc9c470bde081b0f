/*
 * Tracks one batch of files to upload together with the message sent with them. SessionElement
 * keeps its FileItem list behind a reader/writer lock: the add, remove and SetAttachments methods
 * write under it, while Files and ToArray read. Once UpdateQueueSend stores send info, the methods
 * that call FailOnUploadStarted refuse changes. SendAsync then loops over GetPendingElement,
 * uploading one item at a time, and finally checks sizes and sends the message. ElementState is
 * either an explicit state from SendAsync or SetError, or one computed from the file states.
 * FileItem deletes its temporary files once it reaches a finished state.
 */
namespace SelveNor {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Threading;
	using Fta;
	using SelveNor.Wcf;
	using SelveNor.Uploads;
	using SelveNor.Settings;
	using SelveNor.Localization;
	using SelveNor.Windows;
	using System.Threading.Tasks;




	/// <summary>Represents an "upload publish session" in the UploaderUI layout, where zero or more attachments are regarded as a single batch.</summary>
	public sealed class SessionElement : IDisposable {
		private readonly AutoResetEvent waitHandler = new AutoResetEvent(false);
		private readonly ReadLockWrapper _rwLock = new ReadLockWrapper();
		private readonly List<FileItem> _files = new List<FileItem>();
		internal bool FormShown;

		public SessionElement(SessionInfo info) {
			SessionInfo = info;
		}


		/// <summary>
		/// Requires send info. On success the state becomes MessageSent with a removal time. On any
		/// failure it becomes FinishedInError with the message in BatchError, the send info is
		/// cleared and the exception is rethrown.
		/// </summary>
		public async Task SendAsync(UploaderWorker helper) {
			if (!HasSendInfo) {
				throw new InvalidOperationException();
			}
			elementState = BatchState.SendingMessage;
			bool anyCompleted = false;
			try {
				var uploader = helper.Uploader;
				await helper.ExecuteAsync(async () => {
					// After each upload the item is set to a finished state, so GetPendingElement
					// skips it next time; the loop ends when nothing is left to start.
					while (true) {
						FileItem fileItem = GetPendingElement(out anyCompleted);
						if (fileItem == null) {
							break;
						}
						UploadAttachmentSession session;
						if (!fileItem.IsKnownUniqueFile) {
							session = uploader.UploadStateFactory.PickOrCreateSession(fileItem.FullFileName, fileItem.Alias, true);
						} else {
							session = uploader.UploadStateFactory.CreateNewSession(fileItem.FullFileName);
						}
							
						// The returned id marks the file uploaded (without one, failed), so this loop ends.
						fileItem.AttachmentId = await helper.UploadAttachmentAsync(session, null, null);
						// An empty id marks the item FinishedInError.
						fileItem.State = string.IsNullOrEmpty(fileItem.AttachmentId) ? UploadingState.FinishedInError : UploadingState.FinishedSuccessfully;
					}

					if (_msgInfo != null) {
						// Check error first...

						foreach (FileItem fileItem in Files) {
							// Any file with an error message aborts the batch before the size
							// check or the send.
							if (fileItem.IsError) {
								throw new UploadException(fileItem.ErrorMessage);
							}
						}

						var sett = uploader.SettingsProvider.CurrentSettings;
						var checkAttachmentPolicy = sett.GetEnumPolicySetting<CheckAttachmentLengthPolicy>("CheckAttachmentLengthPolicy") ?? CheckAttachmentLengthPolicy.DoNotCheck;

						// Every attachment id is queried. A size of zero or less records the file
						// name once and fails the batch after the loop. A failed query aborts only
						// under CheckAndFailOnError; otherwise that id is skipped.
						if (checkAttachmentPolicy != CheckAttachmentLengthPolicy.DoNotCheck) {
							List<string> wrongSizeFileNames = new List<string>();
							foreach (var checkId in AllAttachmentIds) {
								try {
									var info = await helper.GetAttachmentInfoAsync(checkId);
									if (info.Size <= 0L) {
										if (!wrongSizeFileNames.Contains(info.FileName)) {
											wrongSizeFileNames.Add(info.FileName);
										}
									}
								} catch (Exception x) {
									if (checkAttachmentPolicy == CheckAttachmentLengthPolicy.CheckAndFailOnError) {
										throw new UploadException(string.Format(CultureInfo.CurrentCulture, resourceLocalization.GetString("UnableToUploadFile"), checkId, x.Message), x);
									}
								}
							}
							if (wrongSizeFileNames.Count > 0) {
								throw new UploadException(string.Format(CultureInfo.CurrentCulture, resourceLocalization.GetString("UnableToUploadFile"), string.Join(", ", wrongSizeFileNames), resourceLocalization.GetString("ServerReportedZeroLengthSize")));
							}
						}

						var footerResponse = await uploader.SendMessageAsync(_msgInfo.Value, _options.ToSendMessageOptions(), AllAttachmentIds);
						SendMessageFootnote = footerResponse;
					}
				});



				elementState = BatchState.MessageSent;
				// A missing or short delay becomes one minute: null, 0 or 15000 give 60000 ms,
				// while 20000 stays 20000.
				int remove = (SessionInfo.AutoRemoveInMs ?? 0);
				if (remove <= 15000) {
					remove = 60000;
				}

				RemoveAtUtc = DateTime.UtcNow.AddMilliseconds(remove);

			} catch (Exception ex) {
				elementState = BatchState.FinishedInError;
				BatchError = ex.Message;
				RemoveAtUtc = null;
				_msgInfo = null;
				throw;
			}
		}
		public AutoResetEvent WaitHandler {
			get { return waitHandler; }
		}

		public string BatchError {
			get;
			private set;
		}

		public DateTime? RemoveAtUtc {
			get;
			set;
		}


		public FootnoteInfo? SendMessageFootnote {
			get;
			set;
		}
		public void Dispose() {
			waitHandler.Close();
			_rwLock.Dispose();
		}

		/// <summary>
		/// When set, this overrides the computed ElementState; SetError(null) clears it again.
		/// </summary>
		private BatchState? elementState;

		public void SetError(Exception ex) {
			if (ex == null) {
				elementState = null;
				BatchError = null;
			} else {
				elementState = BatchState.FinishedInError;
				BatchError = ex.Message;
			}
		}

		public BatchState BatchStateAcknowledged { get; private set; }

		public void AcknowledgeState() {
			// Update the state here! This way we can acknowledge the queue has been finished in the correct thread
			BatchStateAcknowledged = ElementState;
		}


		/// <summary>
		/// With no files, the result is ReadyToStart for a private message or when send info
		/// exists, else FinishedSuccessfully. With files, [uploaded, error] gives ReadyToStart,
		/// [uploaded, ready] or [busy] gives Busy, and [ready] or [error] gives WaitingInQueue.
		/// </summary>
		public BatchState ElementState {
			get {
				if (elementState.HasValue) {
					return elementState.Value;
				}
				var anyNoHandling = false;
				var anyFinishedSuccessfully = false;
				var anyReadyToGo = false;
				var anyBusy = false;

				foreach (var file in Files) {
					// This is set for every file, so it only tells whether the list is empty.
					anyNoHandling = true;
					switch (file.State) {
						case UploadingState.Busy:
							anyBusy = true;
							break;

						case UploadingState.FinishedSuccessfully:
							anyFinishedSuccessfully = true;
							break;
						case UploadingState.ReadyToStart:
							anyReadyToGo = true;
							break;
					}
				}

				if (!anyNoHandling) {
					if (_options.PrivateMessage || HasSendInfo) {
						return BatchState.ReadyToStart;                        // No files, but send info. Ready to go...
					}

					return BatchState.FinishedSuccessfully;                // No handling
				}

				if (anyFinishedSuccessfully && !anyBusy && !anyReadyToGo) {
					return BatchState.ReadyToStart; // All uploaded...
				}

				if (anyBusy || anyFinishedSuccessfully) {
					return BatchState.Busy;  // Let it be busy while upload finishes...
				}

				return BatchState.WaitingInQueue;

			}
		}

		public bool HasSendInfo {
			get { return _msgInfo != null; }
		}

		private SendMessageInfo? _msgInfo;
		private UploadOptions _options;
		/// <summary>
		/// Clearing the batch error restores the computed state. Successful files drop leftover
		/// error messages because IsError reads the message, not the state, and SendAsync would
		/// otherwise abort.
		/// </summary>
		internal void UpdateQueueSend(SendMessageInfo msgInfo, UploadOptions options) {
			_msgInfo = msgInfo;
			_options = options;
			SetError(null);

			foreach (FileItem file in Files) {
				if (file.IsError) {
					if (file.State == UploadingState.FinishedSuccessfully) {
						file.ErrorMessage = null;
					}
				}
			}
		}
		public SessionInfo SessionInfo { get; private set; }


		/// <summary>
		/// Returns the first Busy or ReadyToStart file in list order, or null. When ZipFiles is on,
		/// ready files are collected instead. If nothing else is pending, they are packed into one
		/// temporary zip, which is added and returned.
		/// </summary>
		public FileItem GetPendingElement(out bool anyCompleted) {
			FileItem pending = null;
			anyCompleted = false;
			var other = new List<FileItem>();
			foreach (var f in Files) {
				// A dynamic zip already in the list drops the collection, so no second zip is
				// built while it remains.
				if (f.IsDynamicZip) {
					other = null;  // No longer actually...
				}
				switch (f.State) {
					case UploadingState.Busy:
						if (pending == null) {
							pending = f;
						}
						break;
					case UploadingState.ReadyToStart:
						if (other != null) {
							if (SessionInfo.ZipFiles ?? false) {
								other.Add(f);
								continue;
							}
						}
						if (pending == null) {
							pending = f;
						}
						break;
					case UploadingState.FinishedSuccessfully:
						anyCompleted = true;
						break;
				}
			}
			if (pending == null && other != null) {
				if (other.Count > 0) {
					// The zip path comes from the temp folder helper, named after the first
					// collected file with a zip extension; its folder is created first.
					FileInfo file = ClassFactory.Instance.CreatePolicy<TempFolderWorker>().GetFile(Path.ChangeExtension(other[0].FullFileName, "zip")).File;
					file.Directory.Create();
					using (var zh = ClassFactory.Instance.CreatePolicy<IArchiveFileHandler>()) {
						zh.Create(file.FullName);
						foreach (var file2Zip in other) {
							zh.AddFile(file2Zip.FullFileName);
						}
						zh.Save();
					}

					// Now:
					pending = new FileItem(file);
					pending.IsDynamicZip = true;
					pending.TempFile = true;

					// The FinishedWithFallback state also deletes any temp copies the originals
					// own, and each original records the zip's element id.
					foreach (var file2Zip in other) {
						file2Zip.State = UploadingState.FinishedWithFallback;
						file2Zip.ZippedWithElementId = pending.ElementId;
					}
					// The private overload skips FailOnUploadStarted, which would throw here
					// because sending requires send info.
					AddFile(pending);
				}


			}


			return pending;
		}

		private static readonly ILocalization resourceLocalization = LocalizationFactory.Instance.GetLocalization(typeof(SelveNor.Properties.Resources));
		private enum LockType {
			ReadNonUpgradeable,
			ReadUpgradeable,
			Write
		}

		private void FailOnUploadStarted() {
			if (HasSendInfo) {
				throw new InvalidOperationException(Utils.LocalizeString(Utils.Messages.UploadStarted));
			}
		}

		public FileItem AddFile(string fullPath, Guid? elementId) {
			return AddFile(fullPath, elementId, false);
		}
		public FileItem AddFile(string fullPath, Guid? elementId, bool isTemp) {
			FailOnUploadStarted();
			FileItem fileItem = CreateFileItem(fullPath, elementId);
			if (fileItem != null) {
				fileItem.TempFile = isTemp;
				AddFile(fileItem);
			}
			return fileItem;
		}

		/// <summary>
		/// Returns null for a missing file. A blocked extension still yields an item, already in
		/// FinishedInError with a message, instead of throwing.
		/// </summary>
		private static FileItem CreateFileItem(string fullPath, Guid? elementId) {
			FileInfo fileInfo = new FileInfo(fullPath);

			if (!fileInfo.Exists) {
				return null;
			}

			var fi = new FileItem(fileInfo, elementId);
			if (MigrationUtils.Instance.CurrentSettings.BlockedByExtension(fullPath)) {
				// Rather set the state than failing...
				fi.State = UploadingState.FinishedInError;
				fi.ErrorMessage = Utils.Format(Utils.Messages.Error_BlockedByExtension, Path.GetExtension(fullPath));
			}
			return fi;
		}


		/// <summary>
		/// If setting the lock fails, it is disposed before the rethrow, so callers only receive a
		/// held lock, which they must dispose.
		/// </summary>
		private IReadLock PlaceLock(LockType lockType) {
			IReadLock l = null;
			try {
				l = _rwLock.Create();
				switch (lockType) {
					case LockType.ReadNonUpgradeable:
						l.SetReadLock(false);
						break;
					case LockType.ReadUpgradeable:
						l.SetReadLock(true);
						break;
					case LockType.Write:
						l.SetWriteLock();
						break;
				}
				return l;
			} catch {
				if (l != null) {
					l.Dispose();
				}
				throw;
			}
		}
		/// <summary>
		/// Existing files are kept when their attachment id is in attachmentInfo or their element
		/// id is in toBeUploaded, and each match is consumed. All other files are removed, then
		/// unmatched entries are added. Duplicate ids in the input make Dictionary.Add throw.
		/// </summary>
		public void SetAttachments(IEnumerable<FileSourceInfo> toBeUploaded, IEnumerable<ResendFileInfo> attachmentInfo) {
			// Fill only if needed (needed when nothing to send...)
			using (PlaceLock(LockType.Write)) {
				Dictionary<string, ResendFileInfo> asAttachmenInfo = new Dictionary<string, ResendFileInfo>();
				Dictionary<Guid, FileItem> fileItemsToUpload = new Dictionary<Guid, FileItem>();

				if (attachmentInfo != null) {
					foreach (var addId in attachmentInfo) {
						if (!string.IsNullOrEmpty(addId.AttachmentId)) {
							asAttachmenInfo.Add(addId.AttachmentId, addId);
						}
					}
				}
				if (toBeUploaded != null) {
					foreach (var fs in toBeUploaded) {
						// A missing source file still gets an item, in FinishedInError and named
						// by its alias, so the failure stays visible.
						FileItem fi = CreateFileItem(fs.FilePath, fs.ElementId);
						if (fi == null) {
							fi = new FileItem(new ResendFileInfo() { Alias = fs.Alias }, fs.ElementId);
							fi.State = UploadingState.FinishedInError;
							fi.ErrorMessage = Utils.Format(Utils.Messages.FileDoesNotExists, fs.FilePath);
						}
						fileItemsToUpload.Add(fi.ElementId, fi);
					}
				}
				// Check existing files, remove satisfied...
				foreach (var inStateFile in _files.ToArray()) {
					bool isSatisfied = false;
					if (!string.IsNullOrEmpty(inStateFile.AttachmentId)) {
						isSatisfied = asAttachmenInfo.Remove(inStateFile.AttachmentId);
					}
					// The existing item is kept; the newly built item for that id is dropped.
					if (fileItemsToUpload.Remove(inStateFile.ElementId)) {
						isSatisfied = true;
					}

					if (!isSatisfied) {
						_files.Remove(inStateFile);
					}
				}
				// Add remainders...
				foreach (var item in fileItemsToUpload.Values) {
					_files.Add(item);
				}
				foreach (var item in asAttachmenInfo.Values) {
					_files.Add(new FileItem(item));
				}
			}
		}

		/// <summary>
		/// This runs lazily: nothing is added and no lock is taken until the result is enumerated,
		/// and the write lock lasts until enumeration ends. Attachment ids already present,
		/// including ones added earlier in this call, are skipped.
		/// </summary>
		public IEnumerable<Guid> AddFiles(IEnumerable<ResendFileInfo> files) {
			using (PlaceLock(LockType.Write)) {
				foreach (ResendFileInfo rsf in files) {
					bool found = false;
					foreach (var f in _files) {
						if (f.AttachmentId == rsf.AttachmentId) {
							found = true;
							break;
						}
					}
					if (!found) {
						var item = new FileItem(rsf);
						_files.Add(item);
						yield return item.ElementId;
					}
				}
			}
		}

		/// <summary>
		/// A second entry with the same full file name is ignored.
		/// </summary>
		private void AddFile(FileItem fileItem) {
			using (PlaceLock(LockType.Write)) {
				if (!_files.Exists(f => f.FullFileName == fileItem.FullFileName)) {
					_files.Add(fileItem);
					SetError(null);
					fileItem.PlacedInQueue = DateTime.UtcNow;
				}
			}
		}

		/// <summary>
		/// Skips files in FinishedInError; the read lock is held while this is enumerated.
		/// </summary>
		public IEnumerable<string> AllAttachmentIds {
			get {
				foreach (var f in Files) {
					if (!string.IsNullOrEmpty(f.AttachmentId)) {
						if (f.State != UploadingState.FinishedInError) {
							yield return f.AttachmentId;
						}
					}
				}
			}
		}

		public void Remove(FileItem[] file) {
			FailOnUploadStarted();
			using (PlaceLock(LockType.Write)) {
				_files.RemoveAll(fx => Array.IndexOf(file, fx) >= 0);
			}
		}

		public FileItem[] ToArray() {
			using (PlaceLock(LockType.ReadNonUpgradeable)) {
				return _files.ToArray();
			}
		}

		/// <summary>
		/// The callback runs on a snapshot, and the upgradable lock becomes a write lock only once
		/// a file is removed.
		/// </summary>
		public void RemoveFiles(Func<FileItem, bool> callback) {
			if (callback == null) {
				throw new ArgumentNullException("callback");
			}
			FailOnUploadStarted();
			using (var x = PlaceLock(LockType.ReadUpgradeable)) {
				foreach (var f in _files.ToArray()) {
					if (callback(f)) {
						x.SetWriteLock();
						_files.Remove(f);
					}
				}
			}


		}

		/// <summary>
		/// The read lock is taken on the first iteration and held until the enumeration finishes or
		/// is disposed.
		/// </summary>
		public IEnumerable<FileItem> Files {
			get {
				using (PlaceLock(LockType.ReadNonUpgradeable)) {
					foreach (FileItem fi in _files) {
						yield return fi;
					}
				}
			}
		}
	}

	[System.Runtime.InteropServices.ComVisible(false)]
	public class FileItem : FileItemCore {
		private long lastSize = 0L;
		private string alias;
		private string linkedTempSourceFile;
		private bool metadataCleaned;

		/// <summary>
		/// Reads only ErrorMessage, so a successful item still counts as an error until its message
		/// is cleared.
		/// </summary>
		public bool IsError {
			get {
				return !string.IsNullOrEmpty(ErrorMessage);
			}
		}
		public bool CanBeOpened {
			get {
				return !string.IsNullOrEmpty(FilePathToOpen);
			}
		}

		/// <summary>
		/// A temp item opens the source linked by SetCleanedMetadataFile, or nothing if no source
		/// was linked.
		/// </summary>
		public string FilePathToOpen {
			get {
				if (!string.IsNullOrEmpty(FullFileName)) {
					if (!TempFile) {
						return FullFileName;
					}
				}
				return linkedTempSourceFile;
			}
		}

		public FileItem(ResendFileInfo fileInfo)
			: this(fileInfo, null) {
		}

		/// <summary>Gets or sets a value that will present a tooltip.</summary>
		public string SpecialTooltip {
			get;
			set;
		}
		public bool CanBeDeleted {
			get;
			set;
		} = true;

		/// <summary>
		/// Represents an attachment already on the server. The alias stands in for the path, the
		/// size counts as fully uploaded, and the state is written directly, bypassing the State
		/// setter's timestamps and deletion.
		/// </summary>
		public FileItem(ResendFileInfo fileInfo, Guid? id) {

			base.BytesTotal = fileInfo.FileSize;
			base.BytesUploaded = base.BytesTotal;
			this.FullFileName = fileInfo.Alias;

			var us = base.UploadStatus;

			us.ElementId = id ?? Guid.NewGuid();
			us.AttachmentId = fileInfo.AttachmentId;
			us.State = UploadingState.FinishedSuccessfully;
			us.UploadFinished = DateTime.Now;
			IsResending = true;
		}

		public FileItem(FileInfo fileInfo)
			: this(fileInfo, null) {

		}

		public System.Drawing.Image CreateImage() {

			// Known issue: OLE/AutoLoad : This is called on another thread
			if (!string.IsNullOrEmpty(FullFileName)) {
				if (Utils.EnvironmentInfo.IsEmailClient && Environment.Is64BitProcess) {
					// workaround to avoid invalid memory access
					return null;
				}
				SharedSettings setting = MigrationUtils.Instance.CurrentSettings;
				if (setting.NoFileIcons) {
					return null;
				}
				return Utils.ExecuteAndLogError(() => {
					return SelveNor.ShellIcon.GetSmallIcon(FullFileName);
				});

			}
			return null;
		}

		public FileItem(FileInfo fileInfo, Guid? id) {
			if (fileInfo == null) {
				throw new ArgumentNullException("fileInfo");
			}

			base.BytesTotal = fileInfo.Length;
			FullFileName = fileInfo.FullName;
			var us = base.UploadStatus;
			us.ElementId = id ?? Guid.NewGuid();
			us.PlacedInQueue = DateTime.UtcNow;
		}

		public string LastErrorMessageReported {
			get;
			set;
		}

		public bool DisableFallbackProcedure {
			get;
			set;
		}


		/// <summary>
		/// The size is re-read from disk when the file exists, otherwise the last size seen is
		/// used, or '?' if none is known. Any failure falls back to the bare file name.
		/// </summary>
		public override string ToString() {

			string format;
			switch (State) {
				case SelveNor.Uploads.UploadingState.FinishedSuccessfully:
					format = "{0} - uploaded";
					break;
				case SelveNor.Uploads.UploadingState.FinishedWithFallback:
					format = "{0} - zipped";
					break;
				default:
					format = "";
					break;
			}

			if (!string.IsNullOrEmpty(FullFileName)) {
				try {
					FileInfo fi = new FileInfo(FullFileName);
					if (fi.Exists) {
						lastSize = fi.Length;
					}
					string fileSize = lastSize > 0 ? Utils.GetFileSize(lastSize) : "?";

					var retval = Utils.Format(FormatString.FileNameAndSize, fi.Name, fileSize);

					if (!string.IsNullOrEmpty(format)) {
						return Utils.Format(format, retval);
					}
					return retval;
				} catch { }
				return Path.GetFileName(FullFileName);
			}
			return "?";
		}
		public Guid ElementId {
			get {
				return UploadStatus.ElementId;
			}
		}
		public string Alias {
			get {
				if (string.IsNullOrEmpty(alias)) {
					return Path.GetFileName(FullFileName);
				}
				return alias;
			}
			set {
				alias = value;
			}
		}
		public string FullFileName {
			get {
				return base.UploadStatus.SourcePath;
			}
			// Resetting the cached size keeps ToString from showing the previous file's size.
			set {
				base.UploadStatus.SourcePath = value;
				lastSize = 0;
			}
		}


		public bool IsDynamicZip {
			get;
			set;
		}

		/// <summary>
		/// Successful items keep their state; any other state becomes FinishedInError, which
		/// deletes temp files.
		/// </summary>
		public void Cancel() {
			if (State != UploadingState.FinishedSuccessfully) {
				State = UploadingState.FinishedInError;
			}
		}

		private static bool DeleteFile(string filePath) {
			try {
				if (System.IO.File.Exists(filePath)) {
					System.IO.File.Delete(filePath);
				}
				return true;
			} catch (Exception ex) {
				Utils.TraceError(String.Format(CultureInfo.CurrentCulture, "Unable to delete: {0}\r\n{1}", filePath, ex.Message));
				return false;
			}
		}

		public Guid? ZippedWithElementId {
			get;
			set;
		}

		/// <summary>
		/// Times are stamped only the first time. Each finished state deletes the item's own temp
		/// file and the linked source, and the link is cleared only when that deletion succeeds.
		/// </summary>
		public UploadingState State {
			get {
				return UploadStatus.State;
			}
			set {
				var ci = UploadStatus;
				ci.State = value;
				var deleteTemps = false;
				switch (value) {
					case UploadingState.Busy:
						if (!this.UploadStatus.UploadStarted.HasValue) {
							ci.UploadStarted = DateTime.UtcNow;
						}
						break;
					case UploadingState.FinishedSuccessfully:
					case UploadingState.FinishedWithFallback:
					case UploadingState.FinishedInError:
						if (!this.UploadStatus.UploadFinished.HasValue) {
							ci.UploadFinished = DateTime.UtcNow;
						}
						deleteTemps = true;
						break;
				}

				if (deleteTemps) {
					if (TempFile) {
						DeleteFile(FullFileName);
					}
					if (!String.IsNullOrEmpty(linkedTempSourceFile)) {
						if (DeleteFile(linkedTempSourceFile)) {
							linkedTempSourceFile = null;
						}
					}

				}
			}
		}

		public bool IsResending {
			get;
			private set;
		}

		public ResendFileInfo ToResendInfo() {
			return new ResendFileInfo() { AttachmentId = AttachmentId, Alias = Alias, CreatedAt = UploadFinished, FileSize = BytesTotal };
		}

		public long LastBytesUploaded {
			get;
			set;
		}

		public UploadingState LastState {
			get;
			set;
		}

		public bool TempFile {
			get;
			set;
		}


		public bool IsMetadataCleaned {
			get {
				return metadataCleaned;
			}
		}

		public bool IsKnownUniqueFile {
			get {
				return UploadStatus.IsKnownUniqueFile;
			}
		}


		/// <summary>
		/// A non-temp path counts as local without a disk check; a temp path counts only while the
		/// file exists.
		/// </summary>
		public bool HasLocalSource {
			get {
				if (!string.IsNullOrEmpty(linkedTempSourceFile)) {
					return true;
				}
				if (!string.IsNullOrEmpty(FullFileName)) {
					if (!TempFile) {
						return true;
					}
					try {
						return File.Exists(FullFileName);
					} catch (IOException) { }
				}
				return false;
			}
		}


		/// <summary>
		/// May be called only once. A temp item whose cleaned copy differs keeps its old path as
		/// the linked source, so it is deleted later and stays openable. The item then becomes
		/// temporary with the copy's size.
		/// </summary>
		public void SetCleanedMetadataFile(FileInfo metadataPath) {
			if (metadataCleaned) {
				throw new InvalidOperationException();
			}
			if (metadataPath == null) {
				throw new ArgumentNullException("metadataPath");
			}
			if (this.TempFile) {
				if (metadataPath.FullName != this.FullFileName) {
					linkedTempSourceFile = this.FullFileName;
					Utils.TraceInformation(string.Format(CultureInfo.CurrentCulture, "Using clean metadata file {0} for {1}", linkedTempSourceFile, metadataPath));
				}
			}
			this.FullFileName = metadataPath.FullName;
			this.BytesTotal = metadataPath.Length;
			this.TempFile = true;
			metadataCleaned = true;
		}

		public DateTime? PlacedInQueue {
			get;
			set;
		}

		public UploadStatistics UploadStatistics {
			get; set;
		}

		/// <summary>
		/// For example, 1000 total and 400 uploaded at 200 bytes per second gives 3 seconds. The
		/// result is null when the rate is not positive or the value overflows TimeSpan.
		/// </summary>
		public TimeSpan? Remaining {
			get {
				long remaining = 0;
				if (BytesTotal > BytesUploaded) {
					remaining = BytesTotal - BytesUploaded;
				}
				if (UploadStatistics.BytesPerSecond > 0) {
					try {
						return TimeSpan.FromSeconds((double)remaining / UploadStatistics.BytesPerSecond);
					} catch { }
				}
				return null;
			}
		}
	}
}
