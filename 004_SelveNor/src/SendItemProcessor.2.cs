/*
 * Prepares an outgoing mail item for secure send. It collects recipients, subject, sender, body
 * and session id in one UploadAttachmentData, and loads per-item preferences, falling back to
 * cached or default values. It then decides which ordinary attachments to turn into secure
 * uploads. AttachAllIfNecessary may show a selector dialog and passes the chosen attachments to
 * UploadAttachmentsHelper, then resets the attachment caches so later reads see the changed item.
 * ReplaceHtmlBody injects the footnote into the HTML body, or into the plain-text body when the
 * HTML path changes nothing. InitTask must run exactly once before StartSendEmail runs the worker
 * built from the collected data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SelveNor.ActiveItemProcessing;
using SelveNor.AttachmentSelector;
using SelveNor.ItemContainers;
using SelveNor.OutlookSignatures;
using SelveNor.Settings;
using SelveNor.Uploads;
using SelveNor.Wcf;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// Owns the item-level helpers it creates, and releases the secure attachment worker and
    /// preferences serializer in Dispose.
    /// </summary>
    internal sealed class SendItemProcessor : IDisposable
    {
        private readonly IOutlookItemWrapper _itemWrapper;
        private readonly SharedSettings _settings;
        /// <summary>
        /// Set eagerly by the constructor; the getter below recreates it only if it is null.
        /// </summary>
        private ISecureAttachmentWorker _secureAttachmentWorker;
        private IOutlookAttachmentsWrapper _attachments;
        private IOutlookItemPreferencesSerializer _preferencesSerializer;
        /// <summary>
        /// Cached result of deserialization or fallback; filled by EnsurePreferences and reused on
        /// later calls.
        /// </summary>
        private OutlookItemPreferences _preferences;
        /// <summary>
        /// Raised when preferences change in memory; UpdatePreferences writes them back to the item
        /// and clears it.
        /// </summary>
        private bool needUpdatePreferences;
        /// <summary>
        /// Accumulates everything the send worker needs; InitTask hands this same instance to the
        /// UploadAttachmentsWorker.
        /// </summary>
        private readonly UploadAttachmentData uploadData = new UploadAttachmentData();
        private readonly ActiveItemProcessor _activeItemProcessor;
        private readonly UploadFileProcessor _uploadFileProcessor;
        private readonly UploadAttachmentsHelper _uploadAttachmentsHelper;
        private readonly IHostInfo _hostInfo;

        [DependencyInjection]
        public ITracingModule TracingModule { get; set; }

        public SharedSettings UseSettings
        {
            get
            {
                return _settings;
            }
        }

        public ISecureAttachmentWorker SecureAttachmentWorker
        {
            get
            {
                return _secureAttachmentWorker ?? (_secureAttachmentWorker = _itemWrapper.CreateSecureAttachmentWorker());
            }
        }

        public IOutlookAttachmentsWrapper Attachments
        {
            get
            {
                return _attachments ?? (_attachments = _itemWrapper.GetAttachments());
            }
        }

        /// <summary>
        /// With the setting off, only To recipients count, so a message addressed only to Cc
        /// returns true. With it on, a recipient of any type is enough.
        /// </summary>
        public bool DetectNoRecipients()
        {
            var doNotRequireToRecipients = UseSettings.DoNotRequireToRecipientsOnSecureSend;
            if (!doNotRequireToRecipients)
            {
                return !uploadData.GetRecipientList(RecipientType.To).Any();
            }
            else
            {
                return !uploadData.AllRecipients.Any();
            }
        }

        /// <summary>
        /// Appends to the list for that type, so repeated calls extend rather than replace it.
        /// </summary>
        public void AddRecipients(RecipientType recipientType, IEnumerable<string> addresses)
        {
            uploadData.GetRecipientList(recipientType).AddRange(addresses);
        }

        private IOutlookItemPreferencesSerializer PreferencesSerializer
        {
            get
            {
                return _preferencesSerializer ?? (_preferencesSerializer = _itemWrapper.CreatePreferencesSerializer());
            }
        }

        /// <summary>
        /// True when stored preferences deserialize. Otherwise the serializer's own Test decides,
        /// and no default preferences are substituted along the way.
        /// </summary>
        private bool CanLoadPreferences()
        {
            if (EnsurePreferences(false) != null) return true;
            return PreferencesSerializer.Test();
        }

        /// <summary>
        /// Deserializes at most until a value is cached. When nothing is stored and useDefault is
        /// false, it returns null before the availability step. Otherwise it falls back to the
        /// active item processor's last cached preferences, then to a clone of the defaults. Every
        /// call that gets past that point re-resolves the selected secure option against the
        /// current settings.
        /// </summary>
        private OutlookItemPreferences EnsurePreferences(bool useDefault)
        {
            _preferences = _preferences ?? PreferencesSerializer.Deserialize();
            if (_preferences == null)
            {
                if (!useDefault) return null;
                Utils.TraceError("Item preferences are missing, picking cached or default preferences");
                _preferences = _activeItemProcessor.LastCache?.Preferences;
                if (_preferences != null)
                {
                    Utils.TraceVerbose(string.Format("Using {0} {1}", "LastCache", _preferences));
                }
                else
                {
                    // Cloned so that later edits, such as setting AutoUploadAll, do not change the
                    // shared default preferences.
                    _preferences = MainLogic.DefaultPreferences.Clone();
                    Utils.TraceVerbose(string.Format("Using {0} {1}", "DefaultPreferences", _preferences));
                }
            }

            var availability = new SecureOptionAvailabilityChecker(_settings);
            // Private message mode removes the "anyone" option before the selected option is
            // resolved, so a stored choice of that option is replaced by an available one.
            if (_preferences.PrivateMessageMode)
            {
                availability.CanUseAnyone = false;
            }

            _preferences.SelectedSecureOption = availability.ResolveAvailableOption(_preferences.ResolveSelectedSecureOption());
            return _preferences;
        }

        public OutlookItemPreferences Preferences
        {
            get
            {
                // Uses the fallback chain, so callers get cached or default preferences instead of
                // the null that a failed deserialization returns.
                return EnsurePreferences(true);
            }
        }

        public bool NeedUpdatePreferences
        {
            get
            {
                return needUpdatePreferences;
            }
        }

        public void SetNeedUpdatePreferences()
        {
            needUpdatePreferences = true;
        }

        /// <summary>
        /// Eagerly creates the secure attachment worker and the preferences serializer, so the lazy
        /// getters normally return these instances and Dispose can release them.
        /// </summary>
        public SendItemProcessor(IOutlookItemWrapper itemWrapper, ActiveItemProcessor activeItemProcessor, UploadFileProcessor uploadFileProcessor, IHostInfo hostInfo, SharedSettings settings)
        {
            _itemWrapper = itemWrapper;
            _hostInfo = hostInfo;
            _activeItemProcessor = activeItemProcessor;
            _uploadFileProcessor = uploadFileProcessor;
            _uploadAttachmentsHelper = new UploadAttachmentsHelper(itemWrapper, uploadFileProcessor);
            _settings = settings;
            _secureAttachmentWorker = itemWrapper.CreateSecureAttachmentWorker();
            _preferencesSerializer = itemWrapper.CreatePreferencesSerializer();
        }

        /// <summary>
        /// Serializes through the Preferences getter, which fills in fallback preferences first if
        /// none were loaded.
        /// </summary>
        public void UpdatePreferences()
        {
            PreferencesSerializer.Serialize(Preferences);
            needUpdatePreferences = false;
        }

        public void Dispose()
        {
            _secureAttachmentWorker?.Dispose();
            _preferencesSerializer?.Dispose();
        }

        private IVisualAttachmentSelector visualAttachmentSelector;

        public IVisualAttachmentSelector VisualAttachmentSelector
        {
            get
            {
                // Defaults to UploaderVisualAttachmentSelector on first use; the setter allows
                // another selector to be supplied before AttachAllIfNecessary runs.
                return visualAttachmentSelector ?? (visualAttachmentSelector = new UploaderVisualAttachmentSelector());
            }
            set
            {
                visualAttachmentSelector = value;
            }
        }

        public bool CancelRequested
        {
            get
            {
                // Reflects the selector's state, so it reports a cancel from the most recent
                // selection dialog.
                return VisualAttachmentSelector.CancelRequested;
            }
        }

        public bool IsSupported
        {
            get
            {
                // Existing secure attachments make the item supported outright. Otherwise it needs
                // an attachments wrapper and loadable preferences, and a COMException from any of
                // these checks counts as unsupported.
                try
                {
                    var hasSecureAttachments = SecureAttachmentWorker.HasSecureAttachments();
                    if (hasSecureAttachments)
                        return true;

                    if (Attachments != null)
                    {
                        return CanLoadPreferences();
                    }
                }
                catch (COMException)
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Static, so the flag is shared by every processor in the process. The first time
        /// auto-upload resolves to AutoUploadAll, it is downgraded to the large-files selection
        /// dialog, and only later sends upload everything silently.
        /// </summary>
        private static bool firstAutoUploadProcessed;

        public void AttachAllIfNecessary()
        {
            // A decision is made only when none is recorded in preferences and private mode is
            // off. UploadRestOfAttachments runs in every case afterwards.
            if (!Preferences.AutoUploadAll.HasValue && !Preferences.PrivateMessageMode)
            {
                // The callback lets the settings test the item's attachments against a size
                // threshold, narrowed to int.
                var autoUploadOption = UseSettings.ResolveAutoUploadOption(size => Attachments.CheckAttachmentsMinSize(false, (int)size));
                if (autoUploadOption == AutoUploadWhenSendEmail.AutoUploadAll && !firstAutoUploadProcessed)
                {
                    firstAutoUploadProcessed = true;
                    autoUploadOption = AutoUploadWhenSendEmail.AutoUploadLargeFiles;
                }

                switch (autoUploadOption)
                {
                    case AutoUploadWhenSendEmail.AutoUploadLargeFiles:
                        {
                            // Inline attachments are never offered in the selector.
                            var attachments = Attachments.GetAttachments().Where(a => !a.IsInline).ToArray();
                            if (attachments.Length > 0)
                            {
                                // Ids are zero-based positions in the non-inline array, so the
                                // third attachment gets Id 2; the mapping below uses them as a
                                // fallback.
                                var attachmentPosition = 0;
                                var toPickAttachments = attachments.Select(a => new TransferAttachmentInfo
                                {
                                    Id = attachmentPosition++,
                                    Key = a.RecordKey,
                                    FileLength = a.Size,
                                    FileName = a.DisplayName
                                }).ToArray();
                                // Parents the dialog on the host's active window, or on
                                // IntPtr.Zero when no host info is available.
                                var window = BasicFormUtils.WindowFromHandle(_hostInfo?.GetActiveWindowHandle() ?? IntPtr.Zero);
                                var selectedAttachments = VisualAttachmentSelector.SelectAttachments(window, toPickAttachments);
                                if (!VisualAttachmentSelector.CancelRequested && selectedAttachments != null)
                                {
                                    // Maps each selection back to an attachment by RecordKey, then
                                    // by position Id when no key matches. A selection with an
                                    // empty key maps to null.
                                    var selected = selectedAttachments.Select(a =>
                                    {
                                        if (!string.IsNullOrEmpty(a.Key))
                                        {
                                            var ret = attachments.FirstOrDefault(ax => ax.RecordKey == a.Key);
                                            if (ret == null)
                                            {
                                                return attachments.Skip((int)a.Id).FirstOrDefault();
                                            }
                                            return ret;
                                        }
                                        return null;
                                    }).ToArray();
                                    // If any selection cannot be mapped, nothing is uploaded.
                                    if (selected.All(a => a != null))
                                    {
                                        ExecuteUploadAttachments(selected);
                                    }
                                }
                            }
                        }

                        break;
                    case AutoUploadWhenSendEmail.AutoUploadAll:
                        {
                            // Records the choice and flags it for write-back;
                            // UploadRestOfAttachments, called right after, then uploads the
                            // attachments.
                            Preferences.AutoUploadAll = true;
                            needUpdatePreferences = true;
                            break;
                        }
                }
            }

            UploadRestOfAttachments();
        }

        private void UploadRestOfAttachments()
        {
            // Private mode uploads every attachment, including inline ones; AutoUploadAll alone
            // skips inline attachments.
            if ((Preferences.AutoUploadAll.GetValueOrDefault(false)) || Preferences.PrivateMessageMode)
            {
                IEnumerable<IOutlookAttachmentWrapper> attachments = Attachments.GetAttachments();
                if (!Preferences.PrivateMessageMode)
                    attachments = attachments.Where(a => !a.IsInline);
                ExecuteUploadAttachments(attachments);
            }
        }

        /// <summary>
        /// UploadAndDelete changes the item's attachments. The existing caches are then reset
        /// through the fields, without creating new wrappers, so later reads refetch them.
        /// </summary>
        private void ExecuteUploadAttachments(IEnumerable<IOutlookAttachmentWrapper> attachments)
        {
            _uploadAttachmentsHelper.UploadAndDelete(attachments);
            _secureAttachmentWorker?.ResetCache();
            _attachments?.ResetCache();
        }

        public string Subject
        {
            get
            {
                return uploadData.Subject;
            }
            set
            {
                uploadData.Subject = value;
            }
        }

        public void SetSender(string value)
        {
            uploadData.Sender = value;
        }

        public string HtmlBody
        {
            get
            {
                return uploadData.HtmlBody;
            }
            set
            {
                uploadData.HtmlBody = value;
            }
        }

        public Guid SessionId
        {
            get
            {
                return uploadData.SessionId;
            }
            set
            {
                uploadData.SessionId = value;
            }
        }

        public bool TraceHtmlBodyChange { get; set; }

        /// <summary>
        /// Uses an empty FootnoteInfo when none is set. HTML injection is tried first when the item
        /// supports it. Any exception is logged, not thrown, which leaves isProcessed false so the
        /// plain-text path runs. Returns whether either body was changed.
        /// </summary>
        public bool ReplaceHtmlBody()
        {
            var isProcessed = false;

            var footnote = uploadData.Footnote ?? new FootnoteInfo();
            var addPlainText = footnote.Plaintext;

            if (_itemWrapper.SupportsHtmlFormat)
            {
                var addHtml = footnote.Html;
                if (string.IsNullOrEmpty(addHtml) && !string.IsNullOrEmpty(addPlainText))
                {
                    addHtml = Regex.Replace(Utils.HtmlEncode(addPlainText), @"\w+://[\w-.:@]+/[\w\.?=%&=\-@/$,]*", @"<a href=""$0"">$0</a>").Replace("\r", "").Replace("\n", "<BR>");
                }

                if (!string.IsNullOrEmpty(addHtml))
                {
                    Utils.ExecuteAndLogError(() =>
                    {
                        isProcessed = SetHtml(addHtml);
                    });
                }
            }

            // Reached when HTML is unsupported, there is no HTML to add, SetHtml changed nothing,
            // or it threw.
            if (!isProcessed)
            {
                if (!string.IsNullOrEmpty(addPlainText))
                {
                    Utils.ExecuteAndLogError(() =>
                    {
                        isProcessed = SetPlainText(addPlainText);
                    });
                }
            }

            return isProcessed;
        }

        /// <summary>
        /// In Top mode the text goes first, followed by a blank line. For example, body "Hi" and
        /// text "F" give "F", two newlines, "Hi". A blank or whitespace-only body is replaced by
        /// the text. Otherwise the text is appended after a blank line. A whitespace-only body is
        /// kept, and the text follows it with no separator. Always returns true.
        /// </summary>
        private bool SetPlainText(string addText)
        {
            var strTextBody = _itemWrapper.TextBody;
            if (_settings.InjectPosition == InjectTextPosition.Top)
            {
                if (string.IsNullOrWhiteSpace(strTextBody))
                {
                    strTextBody = addText;
                }
                else
                {
                    strTextBody = addText + Environment.NewLine + Environment.NewLine + strTextBody;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(strTextBody))
                {
                    strTextBody = strTextBody + Environment.NewLine + Environment.NewLine;
                }
                strTextBody = strTextBody + addText;
            }

            _itemWrapper.TextBody = strTextBody;
            return true;
        }

        private bool SetHtml(string addHtml)
        {
            var isProcessed = false;

            var strHtml = _itemWrapper.HtmlBody;
            // In private mode, or when the body is empty, the whole body becomes the footnote
            // HTML.
            if (Preferences.PrivateMessageMode || string.IsNullOrEmpty(strHtml))
            {
                _itemWrapper.HtmlBody = addHtml;
                isProcessed = true;
            }
            else
            {
                // Prefers filling the placeholder div tied to this SessionId; null means no
                // placeholder, and the signature injector then places the content.
                var newHtml = OutlookSignaturePlaceholder.ReplaceHtmlIdDivWithContent(strHtml, addHtml, SessionId);
                if (newHtml == null)
                {
                    var outlookSignatureService = new OutlookSignatureService(_settings);
                    var injector = outlookSignatureService.CreateSignatureInjector(false);
                    newHtml = injector.InjectHtml(strHtml, addHtml);
                }

                // Tracing is built only when requested. Content is passed as lambdas so it is read
                // only when traced, and trace failures are logged without stopping the injection.
                Action<string, Func<string>> addTrace;
                if (TraceHtmlBodyChange)
                {
                    addTrace = (fileName, data) =>
                    {
                        Utils.ExecuteAndLogError(() =>
                        {
                            var traceFile = TracingModule?.GetWriteTraceFile(fileName);
                            traceFile?.WriteTraceContent(data());
                        });
                    };
                }
                else
                {
                    addTrace = null;
                }

                addTrace?.Invoke("BeforeInject", () => strHtml);

                // An unchanged result leaves the body untouched and returns false, so the caller
                // falls back to plain text.
                if (newHtml != strHtml)
                {
                    addTrace?.Invoke("ChangingBody", () => newHtml);
                    _itemWrapper.HtmlBody = newHtml;
                    // Reads the body back after assigning it, to trace what the item actually
                    // holds.
                    addTrace?.Invoke("ChangedBody", () => _itemWrapper.HtmlBody);
                    isProcessed = true;
                }
            }

            return isProcessed;
        }

        public void ClearSecureAttachments()
        {
            // Materialized before deleting, so the deletions do not alter the sequence being
            // enumerated.
            var secureAttachments = SecureAttachmentWorker.GetSecureAttachments().ToArray();
            foreach (var attach in secureAttachments)
            {
                attach.Delete();
            }
        }

        public bool HasSecureAttachments()
        {
            // Resets the cache first so the answer reflects the item's current attachments.
            SecureAttachmentWorker.ResetCache();
            return SecureAttachmentWorker.HasSecureAttachments();
        }

        /// <summary>
        /// Single-use; InitTask creates it once and StartSendEmail runs it.
        /// </summary>
        private UploadAttachmentsWorker worker;

        public void InitTask(CancellationToken cancellationToken)
        {
            // A second call throws InvalidOperationException rather than replacing the worker.
            if (worker != null) throw new InvalidOperationException();

            // Captures the resolved preferences and the upload status of each current secure
            // attachment at this moment; later changes to the item are not seen by the worker.
            worker = new UploadAttachmentsWorker(cancellationToken, uploadData, Preferences, _uploadFileProcessor, SecureAttachmentWorker.GetSecureAttachments().Select(a => a.UploadStatus));
        }

        public Task StartSendEmail()
        {
            // Requires InitTask to have run first; the worker is null until then.
            return worker.RunAsync();
        }
    }
}
