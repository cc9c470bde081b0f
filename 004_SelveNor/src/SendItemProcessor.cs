/*
 * Drives one outgoing Outlook item through a secure send. Helpers for attachments, stored
 * preferences and secure attachments are created lazily from the item wrapper. Preferences are
 * loaded from the item, the last cache or the defaults, and their secure option is corrected to
 * one the settings allow. Attachments are chosen by dialog, uploaded automatically or all forced,
 * and a footnote is injected into the HTML or plain-text body. Recipients, subject, body and
 * session id collect in one shared upload record, which InitTask hands to an
 * UploadAttachmentsWorker that StartSendEmail then runs.
 */
using SelveNor.ActiveItemProcessing;
using SelveNor.AttachmentSelector;
using SelveNor.ItemContainers;
using SelveNor.OutlookSignatures;
using SelveNor.Settings;
using SelveNor.Uploads;
using SelveNor.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.Wcf;
using System.IO;
using SelveNor.HttpHelpers;
using SelveNor.Resources;

namespace SelveNor
{
   /// <summary>
   /// Holds COM-backed wrappers for a single item, so an instance should be disposed once the send
   /// is finished; Dispose releases only the wrappers that were actually created.
   /// </summary>
   internal sealed class SendItemProcessor : IDisposable
   {
      private readonly IOutlookItemWrapper _itemWrapper;
      private readonly SharedSettings _settings;
      public SharedSettings UseSettings => _settings;
      private ISecureAttachmentWorker _secureAttachmentWorker;
      /// <summary>
      /// Created on first access only, which keeps Dispose and the cache resets in
      /// ExecuteUploadAttachments from touching the item when the worker was never needed.
      /// </summary>
      public ISecureAttachmentWorker SecureAttachmentWorker => _secureAttachmentWorker ??= _itemWrapper.CreateSecureAttachmentWorker();
      private IOutlookAttachmentsWrapper _attachments;
      public IOutlookAttachmentsWrapper Attachments => (_attachments ??= _itemWrapper.GetAttachments());
      private IOutlookItemPreferencesSerializer _preferencesSerializer;
      private IOutlookItemPreferencesSerializer PreferencesSerializer => (_preferencesSerializer ??= _itemWrapper.CreatePreferencesSerializer());
      private OutlookItemPreferences _preferences;
      private bool needUpdatePreferences;
      private readonly ActiveItemProcessor _activeItemProcessor;
      private readonly UploadFileProcessor _uploadFileProcessor;
      private readonly UploadAttachmentsHelper _uploadAttachmentsHelper;
      private readonly TempFolderWorker _tempFolder;
      private readonly IHostInfo _hostInfo;
      /// <summary>
      /// Shared send state that the public properties and AddRecipients write into; the same
      /// instance is passed to the worker in InitTask.
      /// </summary>
      private readonly UploadAttachmentData uploadData = new UploadAttachmentData();

      public SendItemProcessor(
         IOutlookItemWrapper itemWrapper,
         ActiveItemProcessor activeItemProcessor,
         UploadFileProcessor uploadFileProcessor,
         TempFolderWorker tempFolder,
         IHostInfo hostInfo,
         SharedSettings settings)
      {
         _itemWrapper = itemWrapper;
         _hostInfo = hostInfo;
         _tempFolder = tempFolder;
         _activeItemProcessor = activeItemProcessor;
         _uploadFileProcessor = uploadFileProcessor;
         // The helper uses the same item wrapper and upload processor as this instance, so uploads
         // act on the item being sent.
         _uploadAttachmentsHelper = new UploadAttachmentsHelper(itemWrapper, uploadFileProcessor);
         _settings = settings;
      }

      /// <summary>
      /// With the "no To required" setting, the message counts as having recipients if any list is
      /// non-empty; otherwise only the To list counts. Example: only a Cc address with the setting
      /// off returns true.
      /// </summary>
      public bool DetectNoRecipients()
      {
         if (UseSettings.DoNotRequireToRecipientsOnSecureSend)
         {
            return !uploadData.AllRecipients.Any();
         }
         var toRecipients = uploadData.GetRecipientList(RecipientType.To);
         return !toRecipients.Any();
      }

      public void AddRecipients(RecipientType recipientType, IEnumerable<string> addresses)
      {
         // Appends to the list for that type; duplicates are kept as given.
         uploadData.GetRecipientList(recipientType).AddRange(addresses);
      }

      // Preferences
      private bool CanLoadPreferences()
      {
         // A non-null result means preferences were stored on the item; failing that, the
         // serializer's Test reports whether they could be stored there.
         if (EnsurePreferences(false) != null) return true;
         // Preferences could be stored if we can access the Outlook Item
         return PreferencesSerializer.Test();
      }

      /// <summary>
      /// Once loaded, the preferences are never deserialized again. When none are stored and
      /// useDefault is true, a clone of the last cached preferences is used, else a clone of the
      /// defaults, so later edits never alter the shared objects. Every call then re-resolves the
      /// secure option and the sender alias.
      /// </summary>
      private OutlookItemPreferences EnsurePreferences(bool useDefault)
      {
         _preferences ??= PreferencesSerializer.Deserialize();
         if (_preferences == null)
         {
            if (!useDefault) return null;
            Utils.TraceError("Item preferences are missing, picking cached or default preferences");
            _preferences = _activeItemProcessor.LastCache?.Preferences?.Clone();
            if (_preferences != null)
            {
               Utils.TraceVerbose($@"Using {nameof(_activeItemProcessor.LastCache)} {_preferences}");
            }
            else
            {
               _preferences = MainLogic.DefaultPreferences.Clone();
               Utils.TraceVerbose($@"Using {nameof(MainLogic.DefaultPreferences)} {_preferences}");
            }
         }
         var option = new SecureOptionAvailabilityChecker(_settings);
         // Private messages may not use the Anyone option, whatever the settings say.
         if (_preferences.PrivateMessageMode)
         {
            option.CanUseAnyone = false;
         }
         // If the stored option is not allowed, it is replaced by the nearest allowed one (see
         // SecureOptionAvailabilityChecker).
         _preferences.SelectedSecureOption = option.ResolveAvailableOption(_preferences.ResolveSelectedSecureOption());

         // A preferred alias overrides the sender only when it is set and is not marked as the
         // default sender.
         if (!string.IsNullOrEmpty(_settings.PreferredSenderAlias) && !_settings.PreferredSenderIsDefault)
         {
            _preferences.Sender = _settings.PreferredSenderAlias;
         }

         return _preferences;
      }

      /// <summary>
      /// Always goes through the fallback chain, so callers get stored, cached or default
      /// preferences.
      /// </summary>
      public OutlookItemPreferences Preferences => EnsurePreferences(true);

      public bool NeedUpdatePreferences => needUpdatePreferences;

      public void SetNeedUpdatePreferences()
      {
         needUpdatePreferences = true;
      }

      public void UpdatePreferences()
      {
         // Writes back whatever Preferences now holds, including fallback values and a corrected
         // secure option, then clears the pending-update flag.
         PreferencesSerializer.Serialize(Preferences);
         needUpdatePreferences = false;
      }

      public void Dispose()
      {
         _secureAttachmentWorker?.Dispose();
         _preferencesSerializer?.Dispose();
         _attachments?.Dispose();
      }

      private IVisualAttachmentSelector visualAttachmentSelector;

      public IVisualAttachmentSelector VisualAttachmentSelector
      {
         // A default uploader selector is made on first use; the setter lets a caller supply
         // another one before AttachAllIfNecessary runs.
         get => visualAttachmentSelector ??= new UploaderVisualAttachmentSelector();
         set => visualAttachmentSelector = value;
      }

      public bool CancelRequested => VisualAttachmentSelector.CancelRequested;

      /// <summary>
      /// True when the item already has secure attachments, or when its attachments can be read and
      /// preferences can be loaded or stored. A COMException from the item means unsupported.
      /// </summary>
      public bool IsSupported
      {
         get
         {
            try
            {
               if (SecureAttachmentWorker.HasSecureAttachments()) return true;
               if (Attachments != null) return CanLoadPreferences();
            }
            catch (System.Runtime.InteropServices.COMException)
            { }
            return false;
         }
      }

      /// <summary>
      /// Saves the item as HTML into a temp email.html, first removing any stale copy. If saving
      /// fails or yields an empty file, the text from defaultBody is written instead. The file is
      /// then attached, and the temp folder is deleted even if attaching throws. Failures while
      /// saving or cleaning up are logged, not thrown.
      /// </summary>
      public void SaveEmailBody(UploadFileProcessor uploadFileProcessor, Func<string> defaultBody)
      {
         var file = _tempFolder.GetFile("email.html");
         file.CreateFolder();
         var fullpath = file.File.FullName;
         Utils.ExecuteAndLogError(() => FileUtils.DeleteIfExistsWithLockRetries(fullpath));
         Utils.ExecuteAndLogError(() => _itemWrapper.SaveAsHtml(fullpath));
         file.File.Refresh();
         if (!file.File.Exists || file.File.Length == 0)
         {
            using var stream = new StreamWrapper(file.CreateFile());
            using var writer = stream.OpenWriter();
            writer.Write(defaultBody());
         }
         // Using only the fullpath (can attach as a sub folder as well)
         try
         {
            uploadFileProcessor.DirectAttachFiles(_itemWrapper, fullpath.AsEnumerable());
         }
         finally
         {
            Utils.ExecuteAndLogError(() => FileUtils.ExecuteWithLockRetries(() => file.File.Directory.Delete(true)));
         }
      }

      /// <summary>
      /// Static, so it is shared by every instance in the process: only the first send that
      /// resolves to "all attachments" is downgraded.
      /// </summary>
      private static bool firstAutoUploadProcessed;

      public void AttachAllIfNecessary()
      {
         // Runs only while the user has not yet decided on uploading everything and the message is
         // not private.
         if (!Preferences.AutoUploadAll.HasValue && !Preferences.PrivateMessageMode)
         {
            // The settings get a callback that checks the attachments against a minimum size they
            // supply.
            var autoUploadOption = UseSettings.ResolveAutoUploadOption(s => Attachments.CheckAttachmentsMinSize(false, (int)s));
            // Auto upload attachments for the "first" email after the Outlook startup, based on a value stored if [yes for all attachments], [view] then [send]
            var originalAutoUploadOption = autoUploadOption;
            // Example: the first send after startup resolves to AllAttachments and the options are
            // not enforced, so it becomes None; the dialog is then shown with its flag true
            // because the two options differ.
            if (autoUploadOption == AutoUploadWhenSendEmail.AllAttachments && !firstAutoUploadProcessed)
            {
               firstAutoUploadProcessed = true;
               // Use the simple value and let the user check "send all attachments" from the Plugin preferences
               if (!UseSettings.AutoUploadOptionsAreAllEnforced)
               {
                  autoUploadOption = AutoUploadWhenSendEmail.None;
               }
            }
            switch (autoUploadOption)
            {
               case AutoUploadWhenSendEmail.None:
                  // Inline attachments are left out, and each Id below is the attachment's
                  // position in this filtered array.
                  var attachments = Attachments.GetAttachments().Where(a => !a.IsInline).ToArray();
                  if (attachments.Length > 0)
                  {
                     int attachmentPosition = 0;
                     // The counter advances as ToArray enumerates, so the Ids run 0, 1, 2 and so
                     // on in attachment order.
                     var transferredAttachments = attachments.Select(a => new TransferAttachmentInfo { Id = attachmentPosition++, Key = a.RecordKey, FileLength = a.Size, FileName = a.DisplayName }).ToArray();
                     var selected = VisualAttachmentSelector.SelectAttachments(BasicFormUtils.WindowFromHandle(_hostInfo?.GetActiveWindowHandle() ?? IntPtr.Zero), transferredAttachments, originalAutoUploadOption != autoUploadOption);
                     if (!VisualAttachmentSelector.CancelRequested && selected != null)
                     {
                        // Each selection is matched by record key, falling back to its position
                        // Id. An entry with an empty key maps to null, and then the check below
                        // uploads nothing at all.
                        var attachmentsToUpload = selected.Select(a => string.IsNullOrEmpty(a.Key) ? null : attachments.FirstOrDefault(ax => ax.RecordKey == a.Key) ?? attachments.Skip(a.Id).FirstOrDefault()).ToArray();
                        if (attachmentsToUpload.All(a => a != null))
                        {
                           ExecuteUploadAttachments(attachmentsToUpload);
                        }
                     }
                  }
                  break;
               case AutoUploadWhenSendEmail.AllAttachments:
                  // Only records the choice and marks it for saving; the upload itself happens in
                  // UploadRestOfAttachments below.
                  Preferences.AutoUploadAll = true;
                  needUpdatePreferences = true;
                  break;
            }
         }
         // Runs on every path, so a stored "upload all" or private mode still uploads whatever is
         // left after the dialog.
         UploadRestOfAttachments();
      }

      private void UploadRestOfAttachments()
      {
         if (Preferences.AutoUploadAll.GetValueOrDefault(false) || Preferences.PrivateMessageMode)
         {
            ForceUploadAttachments();
         }
      }

      public void ForceUploadAttachments()
      {
         // The cache is cleared so the list reflects any uploads or removals done earlier in this
         // send.
         Attachments.ResetCache();
         var attachments = Attachments.GetAttachments();
         if (!Preferences.PrivateMessageMode)
         {
            // Outside private mode inline attachments stay in the message; in private mode they
            // are uploaded too.
            attachments = attachments.Where(static a => !a.IsInline);
         }
         ExecuteUploadAttachments(attachments);
      }

      private void ExecuteUploadAttachments(IEnumerable<IOutlookAttachmentWrapper> attachments)
      {
         // Materialized once so the same data objects are uploaded and then disposed.
         var attachmentsData = attachments.Select(static a => new OutlookAttachmentData(a)).ToArray();
         try
         {
            _uploadAttachmentsHelper.UploadAndDelete(attachmentsData);
         }
         finally
         {
            // Disposal runs even when the upload throws; the cache resets below run only after a
            // successful upload.
            foreach (var attachment in attachmentsData)
            {
               attachment.Dispose();
            }
         }
         // Uses the fields, not the properties, so no wrapper is created just to be reset.
         _secureAttachmentWorker?.ResetCache();
         _attachments?.ResetCache();
      }

      public string Subject { get => uploadData.Subject; set => uploadData.Subject = value; }
      public void SetSender(string value) => uploadData.Sender = value;
      public string HtmlBody { get => uploadData.HtmlBody; set => uploadData.HtmlBody = value; }

      public Guid SessionId { get => uploadData.SessionId; set => uploadData.SessionId = value; }

      public bool TraceHtmlBodyChange { get; set; }

      [DependencyInjection]
      // ReSharper disable once UnusedAutoPropertyAccessor.Global
      public ITracingModule TracingModule { get; set; }

      /// <summary>
      /// Tries HTML first when the item supports it, then falls back to plain text if nothing was
      /// applied. Errors are logged and leave the result false.
      /// </summary>
      public bool ReplaceHtmlBody()
      {
         bool isProcessed = false;
         var footnote = uploadData.Footnote ?? new FootnoteInfo();
         var addPlainText = footnote.Plaintext;
         if (_itemWrapper.SupportsHtmlFormat)
         {
            var addHtml = footnote.Html;
            if (string.IsNullOrEmpty(addHtml) && !string.IsNullOrEmpty(addPlainText))
            {
               var encodedHtml = Utils.HtmlEncode(addPlainText);
               addHtml = htmlLinksRegex.Value.Replace(encodedHtml, "<a href=\"$0\">$0</a>").Replace("\r", "").Replace("\n", "<BR>");
            }
            if (!string.IsNullOrEmpty(addHtml))
            {
               Utils.ExecuteAndLogError(() => isProcessed = SetHtml(addHtml));
            }
         }
         if (!isProcessed && !string.IsNullOrEmpty(addPlainText))
         {
            Utils.ExecuteAndLogError(() => isProcessed = SetPlainText(addPlainText));
         }
         return isProcessed;
      }

      /// <summary>
      /// Built on first use and then reused by all instances.
      /// </summary>
      private static readonly Lazy<Regex> htmlLinksRegex = new Lazy<Regex>(() => new Regex("\\w+://[\\w-.:@]+/[\\w\\.?=%&=\\-@/$,]*"));

      /// <summary>
      /// Top placement puts the footnote, a blank line and then the old text; otherwise it goes at
      /// the end. A blank or whitespace-only body is replaced by the footnote alone. The result is
      /// always true.
      /// </summary>
      private bool SetPlainText(string addText)
      {
         string strText = _itemWrapper.TextBody;
         if (_settings.InjectPosition == InjectTextPosition.Top)
         {
            if (string.IsNullOrWhiteSpace(strText))
            {
               strText = addText;
            }
            else
            {
               strText = addText + Environment.NewLine + Environment.NewLine + strText;
            }
         }
         else
         {
            if (!string.IsNullOrWhiteSpace(strText))
            {
               strText += Environment.NewLine + Environment.NewLine;
            }
            strText += addText;
         }

         _itemWrapper.TextBody = strText;
         return true;
      }

      private bool SetHtml(string addHtml)
      {
         bool isProcessed = false;
         string strHtml = _itemWrapper.HtmlBody;
         // Private messages, and items with no HTML, get the footnote as their whole body.
         if (Preferences.PrivateMessageMode || string.IsNullOrEmpty(strHtml))
         {
            _itemWrapper.HtmlBody = addHtml;
            isProcessed = true;
         }
         else
         {
            // First looks for the placeholder div tagged with this session's id. A null result
            // means none was found, so the signature injector places the content instead.
            var newHtml = OutlookSignaturePlaceholder.ReplaceHtmlIdDivWithContent(strHtml, addHtml, SessionId);
            if (newHtml == null)
            {
               var service = new OutlookSignatureService(_settings);
               var injector = service.CreateSignatureInjector(false);
               newHtml = injector.InjectHtml(strHtml, addHtml);
            }
            // The bodies are passed as Func, so they are only built when tracing is on. The name is the
            // trace file's suffix (GetWriteTraceFile takes a prefix and a suffix).
            Action<string, Func<string>> putTraceInformation = TraceHtmlBodyChange
               ? (fileName,
                  data) => Utils.ExecuteAndLogError(() => TracingModule?.GetWriteTraceFile(null, fileName)?.WriteTraceContent(data()))
               : null;
            putTraceInformation?.Invoke("BeforeInject", () => strHtml);
            // True is returned only if the body actually changed, letting ReplaceHtmlBody fall
            // back to plain text.
            if (newHtml != strHtml)
            {
               putTraceInformation?.Invoke("ChangingBody", () => newHtml);
               _itemWrapper.HtmlBody = newHtml;
               putTraceInformation?.Invoke("ChangedBody", () => _itemWrapper.HtmlBody);
               isProcessed = true;
            }
         }
         return isProcessed;
      }

      public void ClearSecureAttachments()
      {
         // Snapshotted with ToArray so deleting attachments cannot disturb the enumeration.
         foreach (var attachment in SecureAttachmentWorker.GetSecureAttachments().ToArray())
         {
            attachment.Delete();
         }
      }

      public bool HasSecureAttachments()
      {
         // Cleared first so attachments added or removed since the last check are seen.
         SecureAttachmentWorker.ResetCache();
         return SecureAttachmentWorker.HasSecureAttachments();
      }

      private UploadAttachmentsWorker worker;

      /// <summary>
      /// May be called only once per instance; a second call throws. The preferences are resolved
      /// now, and the secure attachments' upload statuses are passed as a lazy projection.
      /// </summary>
      public void InitTask(CancellationToken cancellationToken)
      {
         if (worker != null)
         {
            throw new InvalidOperationException();
         }
         worker = new UploadAttachmentsWorker(cancellationToken, uploadData, Preferences, _uploadFileProcessor, SecureAttachmentWorker.GetSecureAttachments().Select(a => a.UploadStatus));
      }

      /// <summary>
      /// Must follow InitTask, which creates the worker that runs here.
      /// </summary>
      public Task StartSendEmail()
      {
         return worker.RunAsync();
      }
   }

   /// <summary>
   /// Decides which secure sharing options the settings allow, and finds the closest allowed one
   /// when a requested option is not.
   /// </summary>
   internal class SecureOptionAvailabilityChecker
   {
      /// <summary>
      /// When set, overrides the settings for Anyone only; null defers to the settings.
      /// </summary>
      public bool? CanUseAnyone { get; set; }

      /// <summary>
      /// Order: the requested option, then its preferred neighbours, then the general order with
      /// those already tested skipped. Example: Anyone blocked, LimitedAnyoneWithoutAuthentication
      /// disabled, OnlySpecified enabled gives OnlySpecified. If nothing is enabled, the requested
      /// option is returned unchanged.
      /// </summary>
      public SecureOption ResolveAvailableOption(SecureOption option)
      {
         if (IsOptionEnabled(option)) return option;
         var alreadyTested = new HashSet<SecureOption>();
         foreach (var chosenOption in PreferredFallbackOptions(option))
         {
            if (IsOptionEnabled(chosenOption)) return chosenOption;
            alreadyTested.Add(chosenOption);
         }

         foreach (var chosenOption in GeneralFallbackOrder())
         {
            if (!alreadyTested.Add(chosenOption)) continue;
            if (IsOptionEnabled(chosenOption)) return chosenOption;
         }

         return option;
      }

      /// <summary>
      /// Fixed order for the fallback, from most restricted to most open.
      /// </summary>
      private static IEnumerable<SecureOption> GeneralFallbackOrder()
      {
         yield return SecureOption.OnlySpecified;
         yield return SecureOption.LocalDomain;
         yield return SecureOption.OnlySpecifiedWithAuthentication;
         yield return SecureOption.LimitedAnyoneWithoutAuthentication;
         yield return SecureOption.Anyone;
      }

      /// <summary>
      /// Close alternatives for each option; any other value yields none, leaving only the general
      /// order.
      /// </summary>
      private static IEnumerable<SecureOption> PreferredFallbackOptions(SecureOption option)
      {
         switch (option)
         {
            case SecureOption.LimitedAnyoneWithoutAuthentication:
               yield return SecureOption.Anyone;
               break;
            case SecureOption.Anyone:
               yield return SecureOption.LimitedAnyoneWithoutAuthentication;
               yield return SecureOption.OnlySpecified;
               break;
            case SecureOption.OnlySpecifiedWithAuthentication:
            case SecureOption.LocalDomain:
               yield return SecureOption.OnlySpecified;
               break;
            case SecureOption.OnlySpecified:
               yield return SecureOption.LocalDomain;
               yield return SecureOption.OnlySpecifiedWithAuthentication;
               yield return SecureOption.LimitedAnyoneWithoutAuthentication;
               break;
         }
      }

      private readonly SharedSettings settings;

      public SecureOptionAvailabilityChecker(SharedSettings settings)
      {
         this.settings = settings;
      }

      /// <summary>
      /// Maps each option to its settings flag, with the instance override for Anyone; any unlisted
      /// option counts as disabled.
      /// </summary>
      public bool IsOptionEnabled(SecureOption option) => option switch
      {
         SecureOption.Anyone => CanUseAnyone ?? settings.CanUseAnyone,
         SecureOption.LimitedAnyoneWithoutAuthentication => settings.CanUseAnyoneWithAuthentication,
         SecureOption.OnlySpecified => settings.CanUseSpecifiedRecipients,
         SecureOption.OnlySpecifiedWithAuthentication => settings.CanUseSpecifiedRecipientsAndLocal,
         SecureOption.LocalDomain => settings.CanUseSpecifiedRecipientsAndDomains,
         _ => false,
      };
   }
}
