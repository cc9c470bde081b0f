using System;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.ItemContainers;
using SelveNor.OutlookSignatures;
using SelveNor.Settings;
using SelveNor.Services;
using SelveNor.Uploads;
using SelveNor.Wcf;
using SelveNor.WinUI;

namespace SelveNor
{
    internal interface IExecutorHelper
    {
        /// <summary>
        /// Executes and notifies error when encountered.
        /// </summary>
        /// <param name="innerFunction">The inner function to execute.</param>
        T ExecuteAndNotifyError<T>(Func<T> innerFunction);
    }

    internal class UiExecutorHelper : IExecutorHelper
    {
        readonly IUiHelper _uiHelper;

        public UiExecutorHelper(IUiHelper uiHelper)
        {
            _uiHelper = uiHelper;
        }

        /// <summary>
        /// Both failure paths return default(T), so callers cannot tell a failure apart from a call
        /// that returned null, false or zero.
        /// </summary>
        public T ExecuteAndNotifyError<T>(Func<T> innerFunction)
        {
            try
            {
                return innerFunction();
            }
            catch (UserCanceledException e)
            {
                // User cancellation is only traced, so the user sees no error notification.
                Utils.Trace(e);
                return default(T);
            }
            catch (Exception e)
            {
                _uiHelper.UiNotifyError(e);
                return default(T);
            }
        }
    }

    internal static class ExecutorExtensions
    {
        /// <summary>
        /// Executes and notifies error when encountered.
        /// </summary>
        /// <param name="executorHelper">The executor helper instance.</param>
        /// <param name="innerFunction">The inner function to execute.</param>
        public static void ExecuteAndNotifyError(this IExecutorHelper executorHelper, Action innerFunction)
        {
            // Wraps the Action in a Func<object> so the generic overload can be reused. The null
            // result is discarded.
            executorHelper.ExecuteAndNotifyError<object>(() =>
            {
                innerFunction();
                return null;
            });
        }
    }

    internal class UploaderExecutor 
    {
        /// <summary>
        /// Execute function as a WCF call, rethrow exceptions.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="uploaderAction">The inner function.</param>
        public static Task<T> ExecuteWithUploaderAndRethrow<T>(Func<IUploaderService, T> uploaderAction)
        {
            // Exceptions are not caught here, so they fault the returned task. AttachedToParent
            // makes an enclosing parent task wait for this one.
            return Task.Factory.StartNew(() => ExecuteWcfCallInner(uploaderAction, false), TaskCreationOptions.AttachedToParent);
        }

        /// <summary>
        /// Executes the actual WCF call
        /// </summary>
        /// <param name="uploaderAction">The uploader action.</param>
        /// <param name="preventReconnection">if set to <c>true</c> when the background process is disconnected reconnection is prevented.</param>
        protected static void ExecuteWcfCallInner(Action<IUploaderService> uploaderAction, bool preventReconnection)
        {
            ExecuteWcfCallInner<object>(u =>
            {
                uploaderAction(u);
                return null;
            }, preventReconnection);
        }

        /// <summary>
        /// Executes the actual WCF call
        /// </summary>
        /// <param name="uploaderAction">The action to execute.</param>
        /// <param name="preventReconnection">if set to <c>true</c> when the background process is disconnected reconnection is prevented.</param>
        protected static T ExecuteWcfCallInner<T>(Func<IUploaderService, T> uploaderAction, bool preventReconnection)
        {
            // A new WcfHelper is created for each call and disposed when it returns.
            using (WcfHelper wcfHelper = ClassFactory.Instance.CreatePolicy<WcfHelper>())
            {
                wcfHelper.PreventReconnection = preventReconnection;
                bool isDummyService = false;
                T result = default(T);
                wcfHelper.ExecuteAction(u =>
                {
                    // A dummy service is never passed to uploaderAction. The flag is only acted on
                    // after ExecuteAction returns.
                    if (AddinResourcesAssemblyService.IsDummyService(u))
                    {
                        isDummyService = true;
                        return;
                    }

                    result = uploaderAction(u);
                });
                if (isDummyService)
                {
                    // The caller gets this exception instead of a default result when the agent
                    // could not be reached.
                    throw new InvalidOperationException(AddinResources.UnableToConnectToSelveNorAgent);
                }
                
                return result;
            }
        }
    }

    internal class UploadFileProcessor : UploaderExecutor
    {
        readonly IExecutorHelper _executorHelper;
        readonly ISettingsProvider settingsProvider;

        public UploadFileProcessor(IExecutorHelper executorHelper, ISettingsProvider settingsProvider)
        {
            _executorHelper = executorHelper;
            this.settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Determines whether a file can be secure uploaded (based on policy only).
        /// </summary>
        /// <returns></returns>
        public bool CanSecureUploadFile(FileSourceInfo file)
        {
            // Files are rejected when their extension is blocked by policy or when they are empty
            // (length 0).
            return !settingsProvider.CurrentSettings.BlockedByExtension(file.FilePath) && file.FileLength > 0;
        }

        public bool AutoSendOnPrivateMessageMenuAction()
        {
            // Defaults to true when the policy setting is absent.
            return SettingsHelper.GetBoolPolicySetting(settingsProvider.CurrentSettings, "AutoSendOnPrivateMessageMenuAction").GetValueOrDefault(true);
        }

        /// <summary>
        /// Returns an indication when the SelveNor' options suggest an attachment is inline.
        /// </summary>
        /// <param name="getAttachmentName">A function returning the attachment's name.</param>
        /// <returns>
        /// <c>true</c> when the attachment should be assumed inline;
        /// <c>false</c> when the attachment should never be assumed inline;
        /// <c>null</c> to use default logic for detecting whether the attachment should be assumed inline.
        /// </returns>
        public bool? DetectAssumeInline(Func<string> getAttachmentName)
        {
            var settings = settingsProvider.CurrentSettings;
            return AssumeInlineDetector.Evaluate(getAttachmentName(),
                settings.NeverInlineFileExtensions,
                settings.SignatureImageRegexes,
                pattern => Utils.Cache.GetCompiledRegex(pattern));
        }

        /// <summary>
        /// Direct attach files to an email
        /// </summary>
        /// <param name="itemWrapper">The item wrapper.</param>
        /// <param name="filePaths">The file paths.</param>
        public void DirectAttachFiles(IOutlookItemWrapper itemWrapper, System.Collections.Generic.IEnumerable<string> filePaths)
        {
            _executorHelper.ExecuteAndNotifyError(() =>
            {
                using (var attachments = itemWrapper.GetAttachments())
                {
                    foreach (string file in filePaths)
                    {
                        using (attachments.Add(file)) {}
                    }
                }
            });
        }

        /// <summary>
        /// Runs the actual attach process
        /// </summary>
        /// <param name="itemWrapper">Which item to attach the files to</param>
        /// <param name="selectedFiles"></param>
        /// <param name="directUploads">When<c>false</c> the background process will not be started and files will be directly attached to the email.</param>
        public System.Collections.Generic.IEnumerable<FileSourceInfo> RunSecureAttach(IOutlookItemWrapper itemWrapper, FileSourceInfo[] selectedFiles, bool directUploads)
        {
            // Holds every file accepted for secure upload, including files that already have a
            // secure attachment.
            var runUpdate = new System.Collections.Generic.List<FileSourceInfo>(selectedFiles.Length);
            var directUploadFiles = new System.Collections.Generic.List<FileSourceInfo>();
            Guid sessionId;
            using (var worker = itemWrapper.CreateSecureAttachmentWorker())
            {
                sessionId = worker.PickSessionId();
                // Existing attachments are matched by source path, ignoring case. Attachments
                // without a source path are never matched.
                var existingSecureAttachments = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ISecureAttachmentContainer existingSecureAttachment in worker.GetSecureAttachments())
                {
                    string existingPath = existingSecureAttachment.UploadStatus.SourcePath;
                    if (existingPath != null)
                    {
                        existingSecureAttachments.Add(existingPath);
                    }
                }

                foreach (FileSourceInfo selectedFile in selectedFiles)
                {
                    var elementId = selectedFile.ElementId.GetValueOrDefault();
                    FileSourceInfo file = selectedFile;
                    // A missing or empty ElementId gets a fresh Guid. The same id is then used for
                    // the new secure attachment and for the file sent to the uploader.
                    if (elementId == Guid.Empty)
                    {
                        elementId = Guid.NewGuid();
                        file.ElementId = elementId;
                    }
                
                    if (CanSecureUploadFile(file))
                    {
                        // No second secure attachment is created for a path already present. The
                        // file is still added to runUpdate below, so it is sent to the uploader
                        // again.
                        if (!existingSecureAttachments.Contains(file.FilePath))
                        {
                            // The signature position is marked before each new secure attachment
                            // is created.
                            ClassFactory.Instance.CreatePolicy<OutlookSignatureService>().MarkSignaturePosition(itemWrapper, worker);
                            worker.CreateSecureAttachment(new UploadStatusFile
                            {
                                ElementId = elementId,
                                BytesTotal = file.FileLength,
                                FileName = file.Alias,
                                SourcePath = file.FilePath,
                                IsKnownUniqueFile = file.IsKnownTempFile,
                                PlacedInQueue = DateTime.UtcNow,
                                State = UploadingState.Queued,
                            });
                        }
                        
                        runUpdate.Add(file);
                    }
                    else if (directUploads)
                    {
                        directUploadFiles.Add(file);
                    }
                }
            }

            // Runs after the worker is disposed; only the session id picked earlier is carried
            // over.
            if (runUpdate.Any())
            {
                // The returned task is not awaited here, so uploader failures do not surface from
                // this method.
                ExecuteWithUploaderAndRethrow(u => u.Upload(new UploadSessionInfo
                {
                    Files = runUpdate.ToArray(),
                    SessionInfo = new SessionInfo { SessionId = sessionId, ShowDialog = DialogAfterUpload.Always },
                }));
            }

            if (directUploadFiles.Any())
            {
                DirectAttachFiles(itemWrapper, directUploadFiles.Select(f => f.FilePath));
            }

            // Union is evaluated lazily and drops duplicates according to FileSourceInfo's
            // equality.
            return runUpdate.Union(directUploadFiles);
        }

        /// <summary>
        /// Executes an action with uploader service if it is connected, otherwise background process is not started.
        /// </summary>
        /// <param name="uploaderAction">The action.</param>
        public Task ExecuteWithUploaderIfConnected(Action<IUploaderService> uploaderAction)
        {
            // With preventReconnection set to true, a disconnected background process is not
            // reconnected for this action.
            return Task.Run(() => ExecuteInner(uploaderAction, true));
        }

        /// <summary>
        /// Executes the <paramref name="uploaderAction"/> with uploader.
        /// </summary>
        /// <param name="uploaderAction">The action to execute.</param>
        public Task ExecuteWithUploader(Action<IUploaderService> uploaderAction)
        {
            // Task.Run denies child attachment, unlike the generic overload below, which attaches
            // to a parent task.
            return Task.Run(() => ExecuteInner(uploaderAction, false));
        }

        /// <summary>
        /// Executes the <paramref name="uploaderAction"/> with uploader.
        /// </summary>
        /// <param name="uploaderAction">The action to execute.</param>
        public Task<T> ExecuteWithUploader<T>(Func<IUploaderService, T> uploaderAction)
        {
            return Task.Factory.StartNew(
                () => ExecuteInner(uploaderAction, false),
                TaskCreationOptions.AttachedToParent);
        }

        T ExecuteInner<T>(Func<IUploaderService, T> uploaderAction, bool preventReconnection)
        {
            // Errors are reported through the executor helper, so the task completes with
            // default(T) instead of faulting.
            return _executorHelper.ExecuteAndNotifyError(() => ExecuteWcfCallInner(uploaderAction, preventReconnection));
        }

        void ExecuteInner(Action<IUploaderService> uploaderAction, bool preventReconnection)
        {
            _executorHelper.ExecuteAndNotifyError(() => ExecuteWcfCallInner(uploaderAction, preventReconnection));
        }
    }
}
