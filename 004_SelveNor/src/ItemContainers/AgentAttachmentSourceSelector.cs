/*
 * Runs one secure attach request for an Outlook item, by one of two routes. One route lists the
 * item's current attachments in a manage-attachments view. The other route shows an open-file
 * dialog. It waits on the uploader task and records the outcome in TakeAction and in the file
 * sources returned by SelectedFileSources. Execute stores the window handle before anything else,
 * because ExecuteTaskAndWait needs it to parent the wait. The nested AttachmentsSelector maps the
 * attachments it listed, so it can later delete or upload the ones named in the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.Wcf;

namespace SelveNor.ItemContainers {
	internal class AgentAttachmentSourceSelector : IAttachmentSourceSelector {
		private readonly UploadFileProcessor _uploadProcessor;
		private readonly IHostInfo _hostInfo;
		private readonly IOutlookItemWrapperFactory _itemWrapperFactory;

		/// <summary>
		/// Set at the start of each Execute call. ExecuteTaskAndWait reads it, so ProcessResult is
		/// only valid after Execute has set it.
		/// </summary>
		System.IntPtr windowHandle;

		public AgentAttachmentSourceSelector(UploadFileProcessor uploadProcessor, IHostInfo hostInfo, IOutlookItemWrapperFactory itemWrapperFactory) {
			_uploadProcessor = uploadProcessor;
			_hostInfo = hostInfo;
			_itemWrapperFactory = itemWrapperFactory;
		}

		/// <summary>
		/// In ScanAttachments mode with a null wrapped item, this returns without changing
		/// TakeAction or the stored result.
		/// </summary>
		public void Execute(IOutlookItemContext context, AttachFilesMode attachMode, SecureAttachMode sourceRoutine) {
			windowHandle = _hostInfo.GetWindowHandle(context.WindowContext.ComWindow);
			var parentWindow = new NativeWindowInfo { Handle = windowHandle.ToInt64() };

			if (attachMode == AttachFilesMode.ScanAttachments) {
				using (var item = _itemWrapperFactory.WrapFromContext(context)) {
					if (item != null) {
						try {
							// A COMException from the save is swallowed, so attachment collection
							// still runs on the item as it stands.
							item.Save();
						}
						catch (System.Runtime.InteropServices.COMException) {
						}
						using (var selector = new AttachmentsSelector(item, _uploadProcessor)) {
							// ToArray runs the lazy iterator now, which fills the selector's
							// attachment map before the request is sent. PickAttachment depends on
							// that map. Inline attachments are included only for
							// FromSendIncludeAll.
							var attachments = selector.CollectAttachments(sourceRoutine == SecureAttachMode.FromSendIncludeAll).ToArray();
                            ManageAttachmentsRequest manageRequest = new ManageAttachmentsRequest {
                                ParentWindow = parentWindow,
                                Resend = null,
                                SecuredAttachments = null,
                                UnsecuredAttachments = attachments,
                            };
                            switch (sourceRoutine) {
                                case SecureAttachMode.InterceptedOutlookUiCommand:
                                    manageRequest.RequestSource = AttachmentRequestSource.OutlookAttachFile;
                                    break;
                                case SecureAttachMode.FromSend:
                                case SecureAttachMode.FromSendIncludeAll:
                                    manageRequest.RequestSource = AttachmentRequestSource.OutlookSendOrAppointment;
                                    break;
                                default:
                                    manageRequest.RequestSource = AttachmentRequestSource.Unknown;
                                    break;
                            }
							// An empty list is sent as null and leaves InitialUploadState unset.
							// When AutoUploadAll was never stored, the initial state defaults to
							// AttachAndUpload.
							if (manageRequest.UnsecuredAttachments.Length == 0) {
								manageRequest.UnsecuredAttachments = null;
							}
							else {
								manageRequest.InitialUploadState = selector.Preferences.AutoUploadAll.GetValueOrDefault(true) ? InitialUploadState.AttachAndUpload : InitialUploadState.AttachOnly;
							}

                            // A null task means the uploader did not run, so nothing was selected.
                            var taskAskForAttachments = _uploadProcessor.ExecuteWithUploader(s => s.DisplayManageAttachments(manageRequest));
							if (taskAskForAttachments == null) {
								TakeAction = SecureAttachActionTaken.NoAction;
								return;
							}
							// The lambda reads Result only after ProcessResult has waited and
							// found the task neither canceled nor faulted.
							ProcessResult(taskAskForAttachments, () => selector.ProcessResult(taskAskForAttachments.Result));
                            // A CancelAction response makes selector.ProcessResult return null, so
                            // ProcessResult sets NoAction. This check then raises it to Abort.
                            if (taskAskForAttachments.Status == TaskStatus.RanToCompletion && taskAskForAttachments.Result != null && taskAskForAttachments.Result.CancelAction) {
								TakeAction = SecureAttachActionTaken.Abort;
							}
							return;
						}
					}
				}
			}
			else {
				// FolderContents mode asks for folders instead of files. The dialog replaces
				// Outlook's own only when the request came from an intercepted UI command.
				var task = _uploadProcessor.ExecuteWithUploader(s => s.DisplayOpenFileDialog(new OpenFileDialogRequest {
					ParentWindow = parentWindow,
					SelectFolders = attachMode == AttachFilesMode.FolderContents,
					SubstituteOriginalDialog = sourceRoutine == SecureAttachMode.InterceptedOutlookUiCommand,
				}));

				if (task == null) {
					TakeAction = SecureAttachActionTaken.NoAction;
				}
				else {
					ProcessResult(task, () => task.Result);
				}
			}
		}
		void ExecuteTaskAndWait(Task task) {
			BasicFormUtils.ExecuteTaskAndWait(task, BasicFormUtils.WindowFromHandle(windowHandle), false);
		}
		/// <summary>
		/// Blocks until the task ends and then clears the stored result. A cancellation, or a fault
		/// containing any OperationCanceledException, gives Abort. Any other fault rethrows the
		/// task's AggregateException. Otherwise useResult supplies the files: null or empty gives
		/// NoAction, and one or more gives SecureUpload.
		/// </summary>
		void ProcessResult(Task uploadTask, Func<FileSourceInfo[]> useResult) {
			ExecuteTaskAndWait(uploadTask);
			result = null;
			if (uploadTask.IsCanceled) {
				TakeAction = SecureAttachActionTaken.Abort;
			}
			else if (uploadTask.Exception != null) {
				if (uploadTask.Exception.InnerExceptions.OfType<System.OperationCanceledException>().Any()) {
					TakeAction = SecureAttachActionTaken.Abort;
				}
				else {
					throw uploadTask.Exception;
				}
			}
			else {
				result = useResult();
				if (result == null || result.Length == 0) {
					TakeAction = SecureAttachActionTaken.NoAction;
				}
				else {
					TakeAction = SecureAttachActionTaken.SecureUpload;
				}
			}
		}

		public SecureAttachActionTaken TakeAction { get; private set; }

		public IEnumerable<FileSourceInfo> SelectedFileSources() {
			return result;
		}
		FileSourceInfo[] result;

		/// <summary>
		/// Owns the item wrapper, its attachments wrapper and the preferences serializer, and
		/// disposes all three together.
		/// </summary>
		private sealed class AttachmentsSelector : IDisposable {
			readonly IOutlookItemWrapper itemWrapper;
			readonly IOutlookAttachmentsWrapper attachments;
			readonly IOutlookItemPreferencesSerializer pSerializer;
			readonly OutlookItemPreferences preferences;
            private readonly UploadFileProcessor _uploadProcessor;

			public AttachmentsSelector(IOutlookItemWrapper item, UploadFileProcessor uploadProcesor) {
				itemWrapper = item;
				attachments = item.GetAttachments();
				pSerializer = item.CreatePreferencesSerializer();
                _uploadProcessor = uploadProcesor;
                // Without stored preferences, a clone of the defaults is used, so setting
                // AutoUploadAll never alters the shared defaults.
                preferences = pSerializer.Deserialize() ?? MainLogic.DefaultPreferences.Clone();
			}
			public OutlookItemPreferences Preferences { get { return preferences; } }
			/// <summary>
			/// Filled by CollectAttachments. Keys are the very info objects sent in the request.
			/// </summary>
			readonly Dictionary<AttachmentSourceInfo, IOutlookAttachmentWrapper> collectedAttachments = new Dictionary<AttachmentSourceInfo, IOutlookAttachmentWrapper>();

			/// <summary>
			/// Returns null when the response is null, cancels, or has no items to remove or
			/// upload. The UploadAll preference is written back only when it differs from the
			/// stored one. Removals run before uploads. The result is the keys of the uploaded
			/// entries.
			/// </summary>
			public FileSourceInfo[] ProcessResult(ManageAttachmentsResponse response) {
				if (response != null && !response.CancelAction) {
					if ((response.RemoveAttachments != null && response.RemoveAttachments.Length > 0)
						|| (response.UploadAttachments != null && response.UploadAttachments.Length > 0)) {
						if (preferences.AutoUploadAll != response.UploadAll) {
							preferences.AutoUploadAll = response.UploadAll;
							pSerializer.Serialize(preferences);
						}
						if (response.RemoveAttachments != null) {
							foreach (var remove in response.RemoveAttachments) {
								var attachment = this.PickAttachment(remove);
								if (attachment != null) {
									attachment.Delete();
								}
							}
						}
						if (response.UploadAttachments != null && response.UploadAttachments.Any()) {
							var helper = new UploadAttachmentsHelper(this.itemWrapper, this._uploadProcessor);
                            // Items that PickAttachment cannot match are dropped silently.
                            var wrapped = response.UploadAttachments.Select(a => PickAttachment(a))
                                .Where(a => a != null)
                                .Select(a => new OutlookAttachmentData(a));
                            try {
                                var uploaded = helper.Upload(wrapped, true);
                                return uploaded.Select(k => k.Key).ToArray();
                            } finally {
                                foreach (var w in wrapped) {
                                    w.Dispose();
                                }
                            }
						}
					}
				}
				return null;
			}

			/// <summary>
			/// The uploader's rule decides first. The name is read at most once, with null treated
			/// as "". IsInline is used only when the rule gives no answer.
			/// </summary>
			bool DetectInline(IOutlookAttachmentWrapper attachmentInfo) {
				string attachmentName = null;
				Func<string> attachmentNamePicker = () => attachmentName ?? (attachmentName = attachmentInfo.FileName ?? "");
				var inline = _uploadProcessor.DetectAssumeInline(attachmentNamePicker);
				if (inline.HasValue) {
					return inline.Value;
				}
				return attachmentInfo.IsInline;
			}

			public IEnumerable<AttachmentSourceInfo> CollectAttachments(bool includeEmbedded) {
				foreach (var attachment in attachments.GetAttachments()) {
					if (includeEmbedded || !DetectInline(attachment)) {
						var attachmentInfo = new AttachmentSourceInfo {
							ComId = attachment.RecordKey,
							FileName = attachment.FileName,
							SourcePath = attachment.SourcePathInfo.Path,
							FileLength = attachment.Size,
						};
						collectedAttachments.Add(attachmentInfo, attachment);
						yield return attachmentInfo;
					}
				}
			}

			/// <summary>
			/// Matches in priority order. First comes an equal non-empty ComId, then an equal
			/// non-empty SourcePath. After that comes the first entry with the same name and
			/// length, then the first with just the same name, else null. Example: entries "a.pdf"
			/// of 10 and 20 bytes, with a request for "a.pdf" of 20 bytes, picks the second.
			/// </summary>
			public IOutlookAttachmentWrapper PickAttachment(AttachmentSourceInfo source) {
                if (!string.IsNullOrEmpty(source.ComId)) {
                    foreach (var pair in collectedAttachments) {
                        if (pair.Key.ComId == source.ComId) {
                            return pair.Value;
                        }
                    }
                }
				IOutlookAttachmentWrapper nameMatched = null;
				IOutlookAttachmentWrapper lengthMatched = null;
				foreach (var pair in collectedAttachments) {
					if (pair.Key.SourcePath == source.SourcePath && !string.IsNullOrEmpty(source.SourcePath)) {
						return pair.Value;
					}
					if (pair.Key.FileName == source.FileName) {
						if (nameMatched == null) {
							nameMatched = pair.Value;
						}
						if (lengthMatched == null) {
							if (pair.Key.FileLength == source.FileLength) {
								lengthMatched = pair.Value;
							}
						}
					}
				}
				return lengthMatched ?? nameMatched;
			}

			public void Dispose() {
				pSerializer.Dispose();
				itemWrapper.Dispose();
				attachments.Dispose();
			}
		}
	}
}
