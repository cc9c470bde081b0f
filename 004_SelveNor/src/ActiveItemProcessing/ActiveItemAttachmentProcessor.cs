/*
 * Decides whether files being added to an Outlook item should go through the secure upload service
 * instead of being attached normally, and carries out that upload. The public entry points wrap
 * the COM item and funnel into AutoUpload. AutoUpload uses AttachmentResolutionProcessor to decide
 * from the item's stored preferences, policy file-name regexes and size limits, then passes the
 * data to UploadAttachmentsHelper. Files that were not secured can be attached directly through
 * DirectUpload, which turns stream-only sources into temp files and deletes them afterwards.
 * DispatchTrimAttachments passes the item's session id and the element ids of its remaining secure
 * attachments to the uploader.
 */
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.OutlookModel;
using SelveNor.Settings;
using SelveNor.Wcf;
using SelveNor.Windows;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;

namespace SelveNor.ActiveItemProcessing
{
    internal class ActiveItemAttachmentProcessor
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly IRibbonRefreshController _ribbonController;
        private readonly ActiveItemProcessor _activeItemProcessor;
        private readonly UploadFileProcessor _uploadFileProcessor;
        
        /// <summary>
        /// The same MainLogic instance is passed twice: once as the ribbon refresh controller and
        /// once as the source of the other services.
        /// </summary>
        public static ActiveItemAttachmentProcessor Create(MainLogic logic)
        {
            return new ActiveItemAttachmentProcessor(logic.ActionServices.ActiveItemProcessor, logic, logic.SettingsProvider, logic.UploadFileProcessor);
        }
        
        public ActiveItemAttachmentProcessor(
            ActiveItemProcessor activeItemProcessor, 
            IRibbonRefreshController ribbonController, 
            ISettingsProvider settingsProvider,
            UploadFileProcessor uploadFileProcessor)
        {
            _activeItemProcessor = activeItemProcessor;
            _ribbonController = ribbonController;
            _settingsProvider = settingsProvider;
            _uploadFileProcessor = uploadFileProcessor;
        }

        public bool CanBeActivated => AttachmentHandlingCanBeActivated(_settingsProvider.CurrentSettings);

        /// <summary>
        /// Activation needs private-message-only mode switched off and a non-empty resolved API
        /// key. The method is static, so any settings object can be checked, not just the current
        /// one.
        /// </summary>
        public static bool AttachmentHandlingCanBeActivated(SharedSettings settings)
        {
            return !settings.EnableOnlyPrivateMessageWithPlugin &&
                   !string.IsNullOrEmpty(settings.ResolvedApiKey);
        }
        
        /// <summary>
        /// Returns true when the new attachment should be taken off the item. The checks run in
        /// order: inline, recipient rules, meeting setting, blocked extension, settings regexes,
        /// then the auto-upload decision. A match against the settings regexes returns true before
        /// anything is uploaded in this method.
        /// </summary>
        public bool NewAttachmentMustBeRemoved(Attachment sourceAttachment, object comObj, bool allowDelete)
        {
            using (var attachment = new OutlookAttachmentWrapper(sourceAttachment))
            {
                if (attachment.IsInline)
                    return false;

                var rules = new AutoUploadRecipientRules(_settingsProvider.CurrentSettings);
                if (!rules.AllowAutoUploadBasedOnRecipients(comObj))
                    return false;
                
                // only on mails by default
                if (!(comObj is _MailItem) && !rules.Settings.AutoUploadOnMeetings)
                    return false;

                string fileNameOnDisk = attachment.FileNameOnDisk;
                // A blocked extension keeps the attachment as it is, and this check runs before
                // the always-upload regexes.
                if (rules.Settings.BlockedByExtension(fileNameOnDisk))
                {
                    return false;
                }

                var regexes = rules.Settings.AlwaysUploadAttachmentsRegexes;
                if (regexes.Any())
                {
                    foreach (string t in regexes)
                    {
                        if (Utils.Cache.GetCompiledRegex(t).IsMatch(fileNameOnDisk))
                            return true;
                    }
                }

                using (var itemWrapper = _activeItemProcessor.ItemWrapperFactory.WrapOutlookComObject(comObj))
                using (var data = new OutlookAttachmentData(attachment))
                {
                    // attachmentsAlreadyAttached is true because the attachment is already on the
                    // item, so the size check does not count it twice. deferAutoUploadAll is true,
                    // so a stored auto-upload-all flag still goes through the name and size
                    // checks.
                    var attachments = AutoUpload(data.AsEnumerable(), true, itemWrapper, allowDelete, true);
                    // ToArray materialises the whole upload result before Any is evaluated,
                    // instead of stopping at the first element.
                    return attachments.ToArray().Any();
                }
            }
        }
        
        public void DispatchTrimAttachments(object comObj)
        {
            using (var itemWrapper = _activeItemProcessor.ItemWrapperFactory.WrapOutlookComObject(comObj))
            using (var serializer = itemWrapper.CreatePreferencesSerializer())
            {
                var id = serializer.QuerySessionId();
                // Items without a session id have nothing to trim, so no uploader call is made.
                if (id != null)
                {
                    var existingElements = new HashSet<Guid>();
                    using (var worker = itemWrapper.CreateSecureAttachmentWorker())
                    {
                        foreach (var attachment in worker.GetSecureAttachments())
                        {
                            existingElements.Add(attachment.UploadStatus.ElementId);
                        }
                    }

                    _uploadFileProcessor.ExecuteWithUploader(s =>
                    {
                        s.TrimSessionAttachments(id.Value, existingElements.ToArray());
                    });
                }
            }
        }

        /// <summary>
        /// Returns false only when no file was auto-secured and direct upload is off. With
        /// useDirectUpload, AutoSecureUploadFiles already attaches any leftover files directly.
        /// </summary>
        public bool UploadFiles(IOutlookItemWrapper itemWrapper, IEnumerable<IOutlookAttachmentSource> filePaths, bool useDirectUpload)
        {
            bool autoSecuredSomeFiles = AutoSecureUploadFiles(
                itemWrapper,
                filePaths,
                alwaysUploadDirect: useDirectUpload,
                deferAutoUploadAll: useDirectUpload,
                skipAutoUpload: false);

            if (!autoSecuredSomeFiles)
            {
                // With direct upload requested, AutoSecureUploadFiles only returns false when the
                // source list was empty, so this call receives no files.
                if (useDirectUpload)
                {
                    DirectUpload(itemWrapper, filePaths);
                    return true;
                }

                return false;
            }

            return true;
        }
        
        /// <summary>
        /// For drag-and-drop, direct upload is always requested. skipSecureUpload bypasses the
        /// auto-upload decision, so every file is attached directly.
        /// </summary>
        public bool ProcessSecureUploadFromDrop(object comObj, IEnumerable<IOutlookAttachmentSource> filePaths, bool skipSecureUpload)
        {
            using (var itemWrapper = _activeItemProcessor.ItemWrapperFactory.WrapOutlookComObject(comObj))
            {
                return AutoSecureUploadFiles(itemWrapper, filePaths, alwaysUploadDirect: true, deferAutoUploadAll: false, skipAutoUpload: skipSecureUpload);
            }
        }

        /// <summary>
        /// Returns true if any file was secured or attached directly. Mixed results are split:
        /// secured files are removed from the list and the rest are attached directly.
        /// </summary>
        private bool AutoSecureUploadFiles(IOutlookItemWrapper itemWrapper, IEnumerable<IOutlookAttachmentSource> sourceFiles, bool alwaysUploadDirect, bool deferAutoUploadAll, bool skipAutoUpload)
        {
            // The copy is enumerated once and shrinks as files are secured, leaving the caller's
            // sequence untouched.
            var handledFiles = sourceFiles.ToList();
            bool autoSecuredSomeFiles = false;
            if (!skipAutoUpload)
            {
                // Maps each wrapper back to its source so that the results returned by AutoUpload
                // can be removed from handledFiles.
                var handledAttachments =
                    handledFiles.ToDictionary(f => new OutlookAttachmentData(f), f => f);
                var autoSecured = AutoUpload(
                    handledAttachments.Keys,
                    attachmentsAlreadyAttached: false,
                    comItem: itemWrapper,
                    allowDelete: false,
                    deferAutoUploadAll: deferAutoUploadAll);
                foreach (var attachment in autoSecured)
                {
                    handledFiles.Remove(handledAttachments[attachment.Value]);
                    autoSecuredSomeFiles = true;
                }
            }

            // When every file was secured, nothing is left to attach, so direct upload is switched
            // off.
            if (alwaysUploadDirect && !handledFiles.Any())
            {
                // avoid double work of using affter auto-secure workflow paths
                alwaysUploadDirect = false;
            }
            
            // Example: three files, two auto-secured, alwaysUploadDirect false. The remaining file
            // is attached directly and the method returns true.
            if (alwaysUploadDirect || (autoSecuredSomeFiles && handledFiles.Any()))
            {
                DirectUpload(itemWrapper, handledFiles);
                return true;
            }

            return autoSecuredSomeFiles;
        }

        /// <summary>
        /// The tracker is disposed after DirectAttachFiles returns, which deletes its temp copies.
        /// DirectAttachFiles must therefore be done with the paths by then.
        /// </summary>
        private void DirectUpload(IOutlookItemWrapper itemWrapper, IEnumerable<IOutlookAttachmentSource> sources)
        {
            using (var tempFiles = new TempFileTracker(sources))
            {
                _uploadFileProcessor.DirectAttachFiles(itemWrapper, tempFiles.AllPaths);
            }
        }

        /// <summary>
        /// Supplies a disk path for each source, creating temp files for sources that only have a
        /// stream, and deletes those temp files on Dispose.
        /// </summary>
        private sealed class TempFileTracker : IDisposable
        {
            /// <summary>
            /// A single static temp-folder worker is shared by all trackers.
            /// </summary>
            private static readonly TempFolderWorker worker = new TempFolderWorker("ActiveItemAttachment");
            private readonly IEnumerable<IOutlookAttachmentSource> _sources;
            private readonly List<string> tempFiles = new List<string>();

            public TempFileTracker(IEnumerable<IOutlookAttachmentSource> sources)
            {
                _sources = sources;
            }

            /// <summary>
            /// Lazy iterator: temp files are created only while it is enumerated, and each
            /// enumeration writes new copies. A source with a file path is used as it is. A source
            /// with no path and no stream is skipped with a warning.
            /// </summary>
            public IEnumerable<string> AllPaths
            {
                get
                {
                    foreach (var source in _sources)
                    {
                        string filePath = source.FilePath;

                        if (!string.IsNullOrEmpty(filePath))
                        {
                            yield return filePath;
                        }
                        else if (source.Stream == null)
                        {
                            Utils.TraceWarning($"Null stream from {source.GetType().FullName}! {source}");
                            continue;
                        }
                        else
                        {
                            var tempFile = worker.GetFile(source.FileName);
                            using (var tempFileStream = tempFile.CreateFile())
                            {
                                source.Stream.CopyTo(tempFileStream);
                            }
                            filePath = tempFile.File.FullName;

                            // The path is recorded before yielding, so Dispose still deletes it if
                            // the consumer stops early.
                            tempFiles.Add(filePath);
                            yield return filePath;
                        }
                    }   
                }
            }

            /// <summary>
            /// Deletes only the temp copies this tracker created, never the callers' original
            /// files.
            /// </summary>
            public void Dispose()
            {
                foreach (string fileToBeRemoved in tempFiles)
                {
                    FileUtils.DeleteIfExistsWithLockRetries(fileToBeRemoved);
                }
            }
        }

        /// <summary>
        /// Returns the pairs produced by the upload helper, or an empty array when the resolution
        /// processor decides no upload is needed.
        /// </summary>
        private IEnumerable<KeyValuePair<FileSourceInfo, OutlookAttachmentData>> AutoUpload(
            IEnumerable<OutlookAttachmentData> attachments,
            bool attachmentsAlreadyAttached, 
            IOutlookItemWrapper comItem,
            bool allowDelete,
            bool deferAutoUploadAll)
        {
            // One array is shared by the resolution processor and the uploader, so both see the
            // same attachment objects.
            var data = attachments.ToArray();
            using (var tracker = new AttachmentResolutionProcessor(comItem, _settingsProvider.CurrentSettings, data, attachmentsAlreadyAttached))
            {
                if (tracker.DetectMustAutoUpload(deferAutoUploadAll))
                {
                    // Set only when the processor switched the item to auto-upload-all, so the
                    // ribbon state is refreshed.
                    if (tracker.NeedReloadRibbon)
                    {
                        _ribbonController?.InvalidateRibbon();
                    }

                    // Process the attachments
                    var itemWrapper = tracker.ItemWrapper;
                    var processor = new UploadAttachmentsHelper(itemWrapper, _uploadFileProcessor);
                    return processor.Upload(data, allowDelete);
                }
            }

            return new KeyValuePair<FileSourceInfo, OutlookAttachmentData>[0];
        }

        /// <summary>
        /// Decides for one item whether a batch of attachments must be uploaded securely, and may
        /// store auto-upload-all on the item when it does.
        /// </summary>
        private sealed class AttachmentResolutionProcessor : IDisposable
        {
            private readonly IOutlookItemWrapper objectAccessor;
            private readonly SharedSettings _settings;
            /// <summary>
            /// Created on first use in DetectMustAutoUpload and disposed together with this
            /// processor.
            /// </summary>
            private IOutlookItemPreferencesSerializer serializer;
            private readonly OutlookAttachmentData[] _attachments;
            private readonly Regex[] alwaysUploadFileNames;
            private readonly bool attachmentsAlreadyAttached;
            private OutlookItemPreferences usePreferences;

            public IOutlookItemWrapper ItemWrapper => objectAccessor;

            public void Dispose()
            {
                serializer?.Dispose();
            }

            public AttachmentResolutionProcessor(IOutlookItemWrapper objectAccessor, SharedSettings settings, OutlookAttachmentData[] attachments, bool attachmentsAlreadyAttached)
            {
                this.objectAccessor = objectAccessor;
                this.attachmentsAlreadyAttached = attachmentsAlreadyAttached;
                _settings = settings;
                _attachments = attachments;
                // The policy defaults to true when it is not set.
                SetAutoUploadAllOn = settings.GetBoolPolicySetting("SetAutoUploadAllOnAttachmentIntercept") ?? true;
                alwaysUploadFileNames = settings
                    .GetRegexArrayPolicySetting("AlwaysSecureUploadAttachmentNamesRegexes")
                    .ToArray();
            }

            public bool SetAutoUploadAllOn { get; set; }
            
            /// <summary>
            /// true when <see cref="SetAutoUploadAllOn"/> is on and was necessary
            /// </summary>
            public bool NeedReloadRibbon { get; private set; }

            /// <summary>
            /// A stored AutoUploadAll value decides the result directly: false returns false, and
            /// true returns true unless deferUploadAll is set. With null, or with true and
            /// deferral, the name and size checks decide.
            /// </summary>
            public bool DetectMustAutoUpload(bool deferUploadAll)
            {
                if (usePreferences == null)
                {
                    if (serializer == null)
                    {
                        serializer = objectAccessor.CreatePreferencesSerializer();
                    }
                    // Falls back to a clone of the defaults, so later edits never change the
                    // shared default preferences.
                    usePreferences = serializer.Deserialize() ?? MainLogic.DefaultPreferences.Clone();
                }

                if (usePreferences.AutoUploadAll is bool en)
                {
                    if (!deferUploadAll || !en) return en;
                }

                bool mustUpload = DetectAlwaysUploadByName();

                if (!mustUpload)
                {
                    // Sums only the attachments being decided on here.
                    int totalSize = _attachments.Sum(a => a.DataSource.Size);
                    long limitSize = _settings.ResolveAutoUpload();
                    // Example with a limit of 10 MB: 4 MB of new files fails this check. If the
                    // item already holds 7 MB, the overall total of 7 + 4 = 11 MB reaches the
                    // limit.
                    if (totalSize >= limitSize)
                    {
                        mustUpload = true;
                    }
                    else
                    {
                        // detect overall threshold
                        using (IOutlookAttachmentsWrapper attachments = objectAccessor.GetAttachments())
                        {
                            // When the attachments are already on the item, the item total already
                            // includes them, so their size is not added again.
                            int totalAttachments = attachments.GetTotalAttachmentSize(false) + (attachmentsAlreadyAttached ? 0 : totalSize);
                            if (totalAttachments >= limitSize)
                                mustUpload = true;
                        }
                    }
                }

                if (mustUpload)
                {
                    // Stores AutoUploadAll and Activated on the item so later attachments are
                    // secured without new checks, and flags the ribbon for reload.
                    if (SetAutoUploadAllOn)
                    {
                        usePreferences.AutoUploadAll = true;
                        usePreferences.Activated = true;
                        serializer.Serialize(usePreferences);
                        NeedReloadRibbon = true;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// True when any attachment's file name matches any of the policy regexes. An empty or
            /// missing policy list never matches.
            /// </summary>
            private bool DetectAlwaysUploadByName()
            {
                if (alwaysUploadFileNames?.Length > 0)
                {
                    if (_attachments.Any(a => alwaysUploadFileNames.Any(r => r.IsMatch(a.DataSource.FileName))))
                        return true;
                }

                return false;
            }
        }
    }
}
