/*
 * Runs calls to the uploader service and turns selected files into secure attachments on a mail
 * item. RunSecureAttach records a placeholder for each uploadable file whose source path is not
 * already present, then sends the whole batch to the uploader in one session. Files that cannot be
 * uploaded securely are attached directly when directUploads is set. Every uploader call goes
 * through UploaderExecutor.ExecuteWcfCallInner, which opens a WcfHelper per call and throws when
 * handed a dummy service. The non-rethrow variants also wrap the call in the executor helper's
 * error notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.ItemContainers;
using SelveNor.OutlookSignatures;
using SelveNor.Services;
using SelveNor.Settings;
using SelveNor.Uploads;
using SelveNor.Wcf;
using System.IO;

namespace SelveNor
{
    internal class UploadFileProcessor : UploaderExecutor
    {
        private readonly IExecutorHelper _executorHelper;
        private readonly ISettingsProvider settingsProviderProvider;

        public UploadFileProcessor(IExecutorHelper executorHelper, ISettingsProvider settingsProvider)
        {
            _executorHelper = executorHelper;
            settingsProviderProvider = settingsProvider;
        }

        public bool CanSecureUploadFile(FileSourceInfo file)
        {
            // Both conditions are required: a zero-length file or a blocked extension cannot be
            // uploaded securely.
            return !settingsProviderProvider.CurrentSettings.BlockedByExtension(file.FilePath) && file.FileLength > 0;
        }

        public bool AutoSendOnPrivateMessageMenuAction()
        {
            // Defaults to true when the policy setting is absent.
            return SettingsHelper.GetBoolPolicySetting(settingsProviderProvider.CurrentSettings, "AutoSendOnPrivateMessageMenuAction") ?? true;
        }

        /// <summary>
        /// Returns three states. False means the extension is on the never-inline list, which is
        /// checked first. True means the name matches a signature-image pattern. Null means no rule
        /// applies. The extension is compared upper-case without its dot, so "report.pdf" is
        /// checked as "PDF".
        /// </summary>
        public bool? DetectAssumeInline(Func<string> getAttachmentName)
        {
            var settings = settingsProviderProvider.CurrentSettings;
            var neverInlineFileExtensions = settings.NeverInlineFileExtensions;
            if (neverInlineFileExtensions != null && neverInlineFileExtensions.Any())
            {
                var att = Path.GetExtension(getAttachmentName()).TrimStart('.').ToUpperInvariant();
                if (neverInlineFileExtensions.Contains(att))
                {
                    return false;
                }
            }

            var patterns = settings.SignatureImageRegexes;
            if (patterns != null)
            {
                foreach (var signatureImagePattern in patterns)
                {
                    // Patterns that yield no regex are skipped rather than failing the check.
                    var regex = Utils.Cache.GetCompiledRegex(signatureImagePattern);
                    if (regex != null && regex.IsMatch(getAttachmentName()))
                    {
                        return true;
                    }
                }
            }
            return null;
        }

        public void DirectAttachFiles(IOutlookItemWrapper itemWrapper, IEnumerable<string> filePaths)
        {
            // Errors go to the executor helper's notification. Each added attachment wrapper is
            // disposed at once, and the attachments wrapper is disposed at the end.
            _executorHelper.ExecuteAndNotifyError(() =>
            {
                using (var attachments = itemWrapper.GetAttachments())
                {
                    foreach (var filePath in filePaths)
                    {
                        using (attachments.Add(filePath))
                        {
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns the files sent to the uploader plus, with directUploads, the ones attached
        /// directly; files rejected without directUploads are left out.
        /// </summary>
        public IEnumerable<FileSourceInfo> RunSecureAttach(IOutlookItemWrapper itemWrapper, FileSourceInfo[] selectedFiles, bool directUploads)
        {
            var runUpdate = new List<FileSourceInfo>(selectedFiles.Length);
            var notSecure = new List<FileSourceInfo>(0);
            Guid sessionId;
            using (var worker = itemWrapper.CreateSecureAttachmentWorker())
            {
                sessionId = worker.PickSessionId();
                // Case-insensitive, so "C:\A.txt" and "c:\a.txt" count as the same source. A file
                // already present gets no second placeholder but is still added to the upload
                // batch.
                var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var secureAttachmentWrapper in worker.GetSecureAttachments())
                {
                    var sourcePath = secureAttachmentWrapper.UploadStatus.SourcePath;
                    if (sourcePath != null) existingPaths.Add(sourcePath);
                }

                foreach (var file in selectedFiles)
                {
                    // A file without an ElementId gets a new Guid, so that placeholder and upload
                    // refer to the same element.
                    var elementId = file.ElementId ?? Guid.Empty;
                    var info = file;
                    if (elementId == Guid.Empty)
                    {
                        elementId = Guid.NewGuid();
                        info.ElementId = elementId;
                    }

                    if (CanSecureUploadFile(info))
                    {
                        var filePath = info.FilePath;
                        if (!existingPaths.Contains(filePath))
                        {
                            var signatures = ClassFactory.Instance.CreatePolicy<OutlookSignatureService>();
                            // Marks the signature position before the placeholder is created.
                            signatures.MarkSignaturePosition(itemWrapper, worker);
                            var att = new UploadStatusFile
                            {
                                ElementId = elementId,
                                BytesTotal = info.FileLength,
                                FileName = info.Alias,
                                SourcePath = filePath,
                                IsKnownUniqueFile = info.IsKnownTempFile,
                                PlacedInQueue = DateTime.UtcNow,
                                State = default(UploadingState)
                            };
                            // Placeholder starts in the default uploading state, queued at the
                            // current UTC time.
                            worker.CreateSecureAttachment(att);
                        }
                        runUpdate.Add(info);
                    }
                    else
                    {
                        if (directUploads)
                        {
                            notSecure.Add(info);
                        }
                    }
                }
            }

            if (runUpdate.Any())
            {
                // Sends all files in one call under the worker's session id. The returned task is
                // not awaited here, so upload errors surface only through that task.
                ExecuteWithUploaderAndRethrow(u => u.Upload(new UploadSessionInfo
                {
                    Files = runUpdate.ToArray(),
                    SessionInfo = new SessionInfo
                    {
                        SessionId = sessionId,
                        ShowDialog = default(DialogAfterUpload)
                    }
                }));
            }

            if (notSecure.Any())
            {
                DirectAttachFiles(itemWrapper, notSecure.Select(f => f.FilePath));
            }

            // Union drops any item that equals one already in the sequence.
            return runUpdate.Union(notSecure);
        }

        /// <summary>
        /// Runs on the thread pool with reconnection disabled; failures are reported through the
        /// executor helper.
        /// </summary>
        public Task ExecuteWithUploaderIfConnected(Action<IUploaderService> uploaderAction)
        {
            return Task.Run(() =>
            {
                ExecuteInner(uploaderAction, true);
            });
        }

        public Task ExecuteWithUploader(Action<IUploaderService> uploaderAction)
        {
            return Task.Run(() =>
            {
                ExecuteInner(uploaderAction, false);
            });
        }

        public Task<T> ExecuteWithUploader<T>(Func<IUploaderService, T> uploaderAction)
        {
            // AttachedToParent makes an enclosing task wait for this one when started inside it.
            return Task.Factory.StartNew(() =>
            {
                return ExecuteInner(uploaderAction, false);
            }, TaskCreationOptions.AttachedToParent);
        }

        private T ExecuteInner<T>(Func<IUploaderService, T> uploaderAction, bool preventReconnection)
        {
            return _executorHelper.ExecuteAndNotifyError(() =>
            {
                return ExecuteWcfCallInner(uploaderAction, preventReconnection);
            });
        }

        private void ExecuteInner(Action<IUploaderService> uploaderAction, bool preventReconnection)
        {
            _executorHelper.ExecuteAndNotifyError(() =>
            {
                ExecuteWcfCallInner(uploaderAction, preventReconnection);
            });
        }
    }

    internal static class ExecutorExtensions
    {
        /// <summary>
        /// Adapts a void action to the result-returning overload by returning null.
        /// </summary>
        public static void ExecuteAndNotifyError(this IExecutorHelper executorHelper, Action innerFunction)
        {
            executorHelper.ExecuteAndNotifyError(() =>
            {
                innerFunction();
                return (object)null;
            });
        }
    }

    internal class UploaderExecutor
    {
        /// <summary>
        /// Without the executor helper, exceptions, including the dummy-service one, propagate
        /// through the returned task.
        /// </summary>
        public static Task<T> ExecuteWithUploaderAndRethrow<T>(Func<IUploaderService, T> uploaderAction)
        {
            return Task.Factory.StartNew(() =>
            {
                return ExecuteWcfCallInner(uploaderAction, false);
            }, TaskCreationOptions.AttachedToParent);
        }

        protected static void ExecuteWcfCallInner(Action<IUploaderService> uploaderAction, bool preventReconnection)
        {
            ExecuteWcfCallInner(u =>
            {
                uploaderAction(u);
                return (object)null;
            }, preventReconnection);
        }

        /// <summary>
        /// Uses a new WcfHelper per call and disposes it afterwards. With a dummy service the
        /// action is not run, and an InvalidOperationException carrying the agent-connection
        /// resource message is thrown instead of returning the default value.
        /// </summary>
        protected static T ExecuteWcfCallInner<T>(Func<IUploaderService, T> uploaderAction, bool preventReconnection)
        {
            using (var executor = ClassFactory.Instance.CreatePolicy<WcfHelper>())
            {
                executor.PreventReconnection = preventReconnection;
                var isDummyService = false;
                T result = default(T);
                executor.ExecuteAction(u =>
                {
                    if (AddinResourcesAssemblyService.IsDummyService(u))
                    {
                        isDummyService = true;
                    }
                    else
                    {
                        result = uploaderAction(u);
                    }
                });

                if (isDummyService)
                {
                    throw new InvalidOperationException(AddinResources.UnableToConnectToSelveNorAgent);
                }

                return result;
            }
        }
    }
}
