// Stand-in for Outlook's MailItem: holds subject, HTML and plain bodies (kept in step as Outlook does), recipients,
// attachments and MAPI properties. Save() gives it an EntryID; Send() raises Application ItemSend and, unless a
// handler cancels, records it in Application.SentMails and closes its windows; Display() opens its Inspector.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _MailItem
    {
        bool Sent { get; }
        void Display(object Modal = null);
    }

    public interface _MeetingItem
    {
        bool Sent { get; }
    }

    public delegate void ItemEvents_10_AttachmentAddEventHandler(Attachment Attachment);
    public delegate void ItemEvents_10_BeforeAttachmentAddEventHandler(Attachment Attachment, ref bool Cancel);
    public delegate void ItemEvents_10_AttachmentRemoveEventHandler(Attachment Attachment);

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_AttachmentAddEventHandler AttachmentAdd;
        event ItemEvents_10_BeforeAttachmentAddEventHandler BeforeAttachmentAdd;
        event ItemEvents_10_AttachmentRemoveEventHandler AttachmentRemove;
    }

    public class MailItem : _MailItem, ItemEvents_10_Event
    {
        private const int olSaveAsHtml = 5;
        private string subject;
        private string html = "<html><head></head><body></body></html>";
        private string text = "";
        private OlBodyFormat format = OlBodyFormat.olFormatHTML;

        internal MailItem(Application application)
        {
            Application = application;
            Attachments = new Attachments(this);
            Recipients = new Recipients(this);
            PropertyAccessor = new PropertyAccessor(null, (name, value) => { Saved = false; return false; });
            SendUsingAccount = application.Session.Accounts.Count > 0 ? application.Session.Accounts[1] : null;
        }

        public event ItemEvents_10_AttachmentAddEventHandler AttachmentAdd;
        public event ItemEvents_10_BeforeAttachmentAddEventHandler BeforeAttachmentAdd;
        public event ItemEvents_10_AttachmentRemoveEventHandler AttachmentRemove;

        public Application Application { get; }
        public OlObjectClass Class => OlObjectClass.olMail;
        public Attachments Attachments { get; }
        public Recipients Recipients { get; }
        public PropertyAccessor PropertyAccessor { get; }
        public Account SendUsingAccount { get; set; }
        public string EntryID { get; private set; }
        public bool Saved { get; internal set; }
        public bool Sent { get; private set; }

        public string Subject
        {
            get => subject;
            set { subject = value; Saved = false; }
        }

        public OlBodyFormat BodyFormat
        {
            get => format;
            set
            {
                if (value == OlBodyFormat.olFormatHTML && format != OlBodyFormat.olFormatHTML)
                {
                    html = TextToHtml(text);
                }
                format = value;
                Saved = false;
            }
        }

        public string HTMLBody
        {
            get => format == OlBodyFormat.olFormatHTML ? html : TextToHtml(text);
            set
            {
                html = value ?? "";
                text = HtmlToText(html);
                format = OlBodyFormat.olFormatHTML;
                Saved = false;
            }
        }

        public string Body
        {
            get => text;
            set
            {
                text = value ?? "";
                html = TextToHtml(text);
                Saved = false;
            }
        }

        public void Save()
        {
            EntryID = EntryID ?? Guid.NewGuid().ToString("N").ToUpperInvariant();
            Saved = true;
        }

        public void SaveAs(string Path, object Type)
        {
            // Only the olSaveAsHtml type writes the HTML body; every other type, the default
            // message format included, writes the plain-text body, whereas Outlook writes a file
            // in the format asked for.
            File.WriteAllText(Path, Type is int type && type == olSaveAsHtml ? HTMLBody : Body);
        }

        public void Send()
        {
            if (Recipients.Count == 0)
            {
                throw new COMException("There must be at least one name or contact group in the To, Cc, or Bcc box.");
            }
            if (Application.RaiseItemSend(this))
            {
                return;
            }
            // Unlike Outlook, where the item can no longer be used once Send goes through, it
            // stays readable here, with Sent set and a place in SentMails.
            Sent = true;
            Save();
            Application.SentMails.Add(this);
            foreach (Inspector inspector in Application.Inspectors)
            {
                if (inspector.CurrentItem == this)
                {
                    inspector.Close(OlInspectorClose.olDiscard);
                }
            }
            foreach (Explorer explorer in Application.Explorers)
            {
                if (explorer.ActiveInlineResponse == this)
                {
                    explorer.CloseInlineResponse();
                }
            }
        }

        public void Display(object Modal = null)
        {
            foreach (Inspector inspector in Application.Inspectors)
            {
                if (inspector.CurrentItem == this)
                {
                    inspector.Activate();
                    return;
                }
            }
            Application.Inspectors.Add(this).Display(Modal);
        }

        /// <summary>Inserts text where the editor's cursor is: the end of the message (used by the Word editor).</summary>
        internal void InsertText(string value)
        {
            if (format != OlBodyFormat.olFormatHTML)
            {
                Body = text + value;
                return;
            }
            var encoded = WebUtility.HtmlEncode(value);
            var end = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            HTMLBody = end < 0 ? html + encoded : html.Insert(end, encoded);
        }

        internal bool RaiseBeforeAttachmentAdd(Attachment attachment)
        {
            var cancel = false;
            BeforeAttachmentAdd?.Invoke(attachment, ref cancel);
            return cancel;
        }

        internal void RaiseAttachmentAdd(Attachment attachment) => AttachmentAdd?.Invoke(attachment);

        internal void RaiseAttachmentRemove(Attachment attachment) => AttachmentRemove?.Invoke(attachment);

        private static string TextToHtml(string value)
        {
            return "<html><head></head><body>" + WebUtility.HtmlEncode(value).Replace("\r\n", "\n").Replace("\n", "<br>") + "</body></html>";
        }

        private static string HtmlToText(string value)
        {
            var s = Regex.Replace(value, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\r?\n", " ");
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|tr|li|h\d)\s*>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]*>", "");
            return WebUtility.HtmlDecode(s).Trim();
        }
    }

    public class Attachments : OutlookCollection<Attachment>
    {
        private readonly MailItem item;

        internal Attachments(MailItem item)
        {
            this.item = item;
        }

        /// <summary>
        /// Attaches the file at Source: by value (default) the file is copied and the copy is what the attachment
        /// holds; by reference only the path is kept. Raises BeforeAttachmentAdd (a cancel drops it) and AttachmentAdd.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // Position is never read here, whereas Outlook uses it to place the attachment in the
            // body.
            var source = (string)Source;
            var type = Type == null || Type is System.Reflection.Missing ? OlAttachmentType.olByValue : (OlAttachmentType)Convert.ToInt32(Type);
            var fileName = Path.GetFileName(source);
            var dataPath = source;
            if (type == OlAttachmentType.olByValue)
            {
                var folder = Path.Combine(Path.GetTempPath(), "OutlookStandIn", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                dataPath = Path.Combine(folder, fileName);
                File.Copy(source, dataPath);
            }
            var attachment = new Attachment(this, fileName, type, source, dataPath)
            {
                DisplayName = DisplayName as string ?? fileName,
            };
            if (item.RaiseBeforeAttachmentAdd(attachment))
            {
                attachment.DeleteData();
                throw new COMException("The operation was cancelled.", unchecked((int)0x80004004));
            }
            List.Add(attachment);
            item.Saved = false;
            item.RaiseAttachmentAdd(attachment);
            return attachment;
        }

        public void Remove(int Index) => this[Index].Delete();

        internal void Removed(Attachment attachment)
        {
            List.Remove(attachment);
            item.Saved = false;
            item.RaiseAttachmentRemove(attachment);
        }
    }

    public class Attachment
    {
        private const string PR_ATTACH_DATA_BIN = "0x37010102";
        private const string PR_RECORD_KEY = "0x0FF90102";
        private readonly Attachments parent;
        private readonly string sourcePath;
        private readonly string dataPath;
        private readonly byte[] recordKey = Guid.NewGuid().ToByteArray();

        internal Attachment(Attachments parent, string fileName, OlAttachmentType type, string sourcePath, string dataPath)
        {
            this.parent = parent;
            this.sourcePath = sourcePath;
            this.dataPath = dataPath;
            FileName = fileName;
            Type = type;
            PropertyAccessor = new PropertyAccessor(Read, Write);
        }

        public string DisplayName { get; set; }
        public string FileName { get; }
        public OlAttachmentType Type { get; }
        public int Index => parent.List.IndexOf(this) + 1;

        /// <summary>The linked file of a by-reference attachment; empty for an attached copy.</summary>
        public string PathName => Type == OlAttachmentType.olByReference ? sourcePath : "";

        public int Size => (int)new FileInfo(dataPath).Length;
        /// <summary>
        /// Gives the attachment itself, not the underlying MAPI attachment object that Outlook
        /// returns.
        /// </summary>
        public object MAPIOBJECT => this;
        public PropertyAccessor PropertyAccessor { get; }

        /// <summary>The file this attachment's content is kept in.</summary>
        public string GetTemporaryFilePath() => dataPath;

        public void SaveAsFile(string Path) => File.Copy(dataPath, Path, true);

        public void Delete()
        {
            parent.Removed(this);
            DeleteData();
        }

        internal void DeleteData()
        {
            if (Type == OlAttachmentType.olByValue)
            {
                Directory.Delete(Path.GetDirectoryName(dataPath), true);
            }
        }

        private object Read(string name)
        {
            if (PropertyAccessor.IsTag(name, PR_ATTACH_DATA_BIN))
            {
                return File.ReadAllBytes(dataPath);
            }
            return PropertyAccessor.IsTag(name, PR_RECORD_KEY) ? recordKey : null;
        }

        private bool Write(string name, object value)
        {
            if (Type == OlAttachmentType.olByValue && PropertyAccessor.IsTag(name, PR_ATTACH_DATA_BIN))
            {
                File.WriteAllBytes(dataPath, (byte[])value);
                return true;
            }
            return false;
        }
    }
}
