// Stand-in for Outlook's Recipients, Recipient and AddressEntry: a recipient added by name resolves against the
// session's AddressBook (contacts, distribution lists, Exchange users), else as a plain SMTP address. A distribution
// list lists its members in MemberList; Members walks them with GetFirst/GetNext as Outlook's AddressEntries does.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Recipients : OutlookCollection<Recipient>
    {
        private readonly MailItem item;

        internal Recipients(MailItem item)
        {
            this.item = item;
        }

        /// <summary>Adds a To recipient; set its Type for Cc or Bcc.</summary>
        public Recipient Add(string Name)
        {
            var recipient = new Recipient(item.Application.Session, Name);
            List.Add(recipient);
            item.Saved = false;
            return recipient;
        }

        public void Remove(int Index)
        {
            List.RemoveAt(Index - 1);
            item.Saved = false;
        }
    }

    public class Recipient
    {
        internal Recipient(NameSpace session, string name)
        {
            Name = name;
            AddressEntry = session.Resolve(name);
            Resolved = AddressEntry != null || name.Contains("@");
            AddressEntry = AddressEntry ?? new AddressEntry(name, name);
            PropertyAccessor = new PropertyAccessor(AddressEntry.PropertyAccessor.Find);
        }

        public string Name { get; }
        public string Address => AddressEntry.Address;

        /// <summary>An OlMailRecipientType value, as in Outlook.</summary>
        public int Type { get; set; } = (int)OlMailRecipientType.olTo;

        public bool Resolved { get; }
        public AddressEntry AddressEntry { get; }
        public PropertyAccessor PropertyAccessor { get; }
    }

    public class AddressEntry
    {
        private const string PR_SMTP_ADDRESS = "0x39FE001E";
        private const string PR_OBJECT_TYPE = "0x0FFE0003";
        private const int MAPI_MAILUSER = 6, MAPI_DISTLIST = 8;

        /// <param name="type">"SMTP", "EX" (Exchange; set its SMTP address through PropertyAccessor) or "MAPIPDL".</param>
        public AddressEntry(string name, string address, string type = "SMTP",
                            OlAddressEntryUserType userType = OlAddressEntryUserType.olSmtpAddressEntry)
        {
            Name = name;
            Address = address;
            Type = type;
            AddressEntryUserType = userType;
            PropertyAccessor = new PropertyAccessor(ReadProperty);
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public string Type { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
        public PropertyAccessor PropertyAccessor { get; }
        public object MAPIOBJECT => this;

        /// <summary>The entries of a distribution list.</summary>
        public List<AddressEntry> MemberList { get; } = new List<AddressEntry>();

        public bool IsDistributionList => Type == "MAPIPDL" ||
                                          AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry ||
                                          AddressEntryUserType == OlAddressEntryUserType.olOutlookDistributionListAddressEntry;

        /// <summary>The members of a distribution list, null for a single address (as Outlook).</summary>
        public AddressEntryMembers Members => IsDistributionList ? new AddressEntryMembers(MemberList) : null;

        private object ReadProperty(string name)
        {
            if (PropertyAccessor.IsTag(name, PR_OBJECT_TYPE))
            {
                return IsDistributionList ? MAPI_DISTLIST : MAPI_MAILUSER;
            }
            return PropertyAccessor.IsTag(name, PR_SMTP_ADDRESS) && Type == "SMTP" ? Address : null;
        }
    }

    /// <summary>Outlook's AddressEntries as AddressEntry.Members gives it: GetFirst/GetNext over the members.</summary>
    public class AddressEntryMembers
    {
        private readonly List<AddressEntry> entries;
        private int position;

        internal AddressEntryMembers(List<AddressEntry> entries)
        {
            this.entries = entries.ToList();
        }

        public int Count => entries.Count;

        public AddressEntry GetFirst()
        {
            position = 0;
            return GetNext();
        }

        public AddressEntry GetNext() => position < entries.Count ? entries[position++] : null;
    }
}
