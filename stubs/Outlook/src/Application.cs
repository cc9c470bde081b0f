// Stand-in for Outlook's Application, NameSpace (session), Account, Store and SyncObject: an in-memory Outlook.
// The host creates an Application, adds accounts with Session.AddAccount, fills Session.AddressBook, and drives
// windows and items through their methods; sent mail is kept in SentMails.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Application
    {
        NameSpace Session { get; }
        Explorers Explorers { get; }
        Inspectors Inspectors { get; }
        object ActiveWindow();
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        NameSpace GetNamespace(string Type);
        object CreateItem(OlItemType ItemType);
        void Quit();
    }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_QuitEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    public class Application : _Application, ApplicationEvents_11_Event
    {
        private ApplicationEvents_11_ItemSendEventHandler itemSend;
        private ApplicationEvents_11_QuitEventHandler quit;
        private object activeWindow;

        public Application()
        {
            Session = new NameSpace(this);
            Explorers = new Explorers(this);
            Inspectors = new Inspectors(this);
            // Outlook started with its UI has one main window.
            Explorers.Add();
        }

        event ApplicationEvents_11_ItemSendEventHandler ApplicationEvents_11_Event.ItemSend { add => itemSend += value; remove => itemSend -= value; }
        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit { add => quit += value; remove => quit -= value; }

        /// <summary>
        /// Outlook's Version is read-only and gives the installed build, whereas here it is a
        /// settable string that starts at a fixed value.
        /// </summary>
        public string Version { get; set; } = "16.0.0.0";
        public NameSpace Session { get; }
        public Explorers Explorers { get; }
        public Inspectors Inspectors { get; }

        /// <summary>Every item whose Send() went through, in order.</summary>
        public List<MailItem> SentMails { get; } = new List<MailItem>();

        /// <summary>
        /// Gives only what SetActiveWindow last stored, so it is null right after start although an
        /// Explorer is open, whereas Outlook gives its topmost window.
        /// </summary>
        public object ActiveWindow() => activeWindow;

        public Explorer ActiveExplorer() => activeWindow as Explorer ?? Explorers.List.LastOrDefault();

        public Inspector ActiveInspector() => activeWindow as Inspector ?? Inspectors.List.LastOrDefault();

        public NameSpace GetNamespace(string Type) => Session;

        /// <summary>
        /// Any ItemType gives a MailItem here, whereas Outlook creates the kind of item asked for.
        /// </summary>
        public object CreateItem(OlItemType ItemType) => new MailItem(this);

        /// <summary>
        /// Only raises the Quit event: windows, items and the session stay as they are, whereas
        /// Outlook closes.
        /// </summary>
        public void Quit() => quit?.Invoke();

        internal bool RaiseItemSend(object item)
        {
            var cancel = false;
            itemSend?.Invoke(item, ref cancel);
            return cancel;
        }

        internal void SetActiveWindow(object window) => activeWindow = window;

        internal void WindowClosed(object window)
        {
            if (activeWindow == window)
            {
                activeWindow = (object)Inspectors.List.LastOrDefault() ?? Explorers.List.LastOrDefault();
            }
        }
    }

    public interface _NameSpace
    {
        Accounts Accounts { get; }
        Stores Stores { get; }
        OlExchangeConnectionMode ExchangeConnectionMode { get; }
    }

    public delegate void NameSpaceEvents_AutoDiscoverCompleteEventHandler();

    public class NameSpace : _NameSpace
    {
        internal NameSpace(Application application)
        {
            Application = application;
            SyncObjects.List.Add(new SyncObject("All Accounts"));
        }

        public event NameSpaceEvents_AutoDiscoverCompleteEventHandler AutoDiscoverComplete;

        public Application Application { get; }
        public Accounts Accounts { get; } = new Accounts();
        public Stores Stores { get; } = new Stores();
        public SyncObjects SyncObjects { get; } = new SyncObjects();
        public OlExchangeConnectionMode ExchangeConnectionMode { get; set; }

        /// <summary>The entries recipients resolve against (contacts, distribution lists, the GAL).</summary>
        public List<AddressEntry> AddressBook { get; } = new List<AddressEntry>();

        /// <summary>Adds a mail account with its mailbox store; an Exchange account gets the primary Exchange mailbox.</summary>
        public Account AddAccount(string smtpAddress, bool exchange = false)
        {
            var account = new Account(this, smtpAddress);
            Accounts.List.Add(account);
            Stores.List.Add(new Store(smtpAddress, exchange ? OlExchangeStoreType.olPrimaryExchangeMailbox : OlExchangeStoreType.olNotExchange));
            if (exchange)
            {
                ExchangeConnectionMode = OlExchangeConnectionMode.olCachedConnectedFull;
            }
            return account;
        }

        /// <summary>Outlook raises this once it has (re)discovered the Exchange account settings.</summary>
        public void CompleteAutoDiscover() => AutoDiscoverComplete?.Invoke();

        internal AddressEntry Resolve(string name)
        {
            return AddressBook.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? AddressBook.FirstOrDefault(e => string.Equals(e.Address, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public interface _Account
    {
        string SmtpAddress { get; }
        Recipient CurrentUser { get; }
    }

    public class Account : _Account
    {
        private readonly NameSpace session;

        internal Account(NameSpace session, string smtpAddress)
        {
            this.session = session;
            SmtpAddress = smtpAddress;
            DisplayName = smtpAddress;
        }

        public string SmtpAddress { get; }
        public string DisplayName { get; set; }
        public Recipient CurrentUser => new Recipient(session, SmtpAddress);
    }

    public class Store
    {
        internal Store(string displayName, OlExchangeStoreType storeType)
        {
            DisplayName = displayName;
            ExchangeStoreType = storeType;
        }

        public string DisplayName { get; }
        public OlExchangeStoreType ExchangeStoreType { get; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    }

    public delegate void SyncObjectEvents_SyncEndEventHandler();

    public class SyncObject
    {
        internal SyncObject(string name)
        {
            Name = name;
        }

        public event SyncObjectEvents_SyncEndEventHandler SyncEnd;

        public string Name { get; }

        /// <summary>Runs a send/receive of this group; here there is nothing to transfer, so it ends at once.</summary>
        public void Start() => SyncEnd?.Invoke();
    }
}
