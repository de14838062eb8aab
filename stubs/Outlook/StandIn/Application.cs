// Stand-in for Outlook itself: the application, its profile (accounts, stores, folders) and session, all in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    public class StandInList<T> : IEnumerable
    {
        protected readonly List<T> list = new List<T>();

        public int Count
        {
            get { lock (list) return list.Count; }
        }

        public IEnumerator GetEnumerator() => Snapshot().GetEnumerator();

        public List<T> Snapshot()
        {
            lock (list) return new List<T>(list);
        }

        protected T At(object index)
        {
            // Indexes from 1 as Outlook does, but an index out of range raises
            // ArgumentOutOfRangeException here, where Outlook raises a COMException.
            lock (list) return list[Convert.ToInt32(index) - 1];
        }

        protected T Find(Func<T, bool> match)
        {
            lock (list) return list.FirstOrDefault(match);
        }

        internal void Put(T item)
        {
            lock (list) list.Add(item);
        }

        internal void Take(T item)
        {
            lock (list) list.Remove(item);
        }
    }

    public class OutlookApplication : Application
    {
        internal readonly StandInNameSpace session;
        internal readonly StandInExplorer explorer;
        readonly StandInInspectors inspectors = new StandInInspectors();

        OutlookApplication(string dropFolder)
        {
            DropFolder = Path.GetFullPath(dropFolder);
            Directory.CreateDirectory(DropFolder);
            session = new StandInNameSpace(this);
            explorer = new StandInExplorer(this);
        }

        public static OutlookApplication Start(string profileFile, string dropFolder)
        {
            var app = new OutlookApplication(dropFolder);
            foreach (string line in File.ReadAllLines(profileFile).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] p = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                var type = p.Length < 2 ? OlAccountType.olPop3 : p[1].ToLowerInvariant() == "imap" ? OlAccountType.olImap
                    : p[1].ToLowerInvariant() == "exchange" ? OlAccountType.olExchange : p[1].ToLowerInvariant() == "pop3" ? OlAccountType.olPop3
                    : throw new InvalidDataException("Unknown account type: " + line);
                app.session.AddAccount(p[0], type, p.Length > 2 ? p[2].Trim() : p[0]);
            }
            if (app.session.Accounts.Count == 0)
                throw new InvalidDataException("The profile has no accounts: " + profileFile);
            return app;
        }

        public string DropFolder { get; }
        public NameSpace Session => session;
        public Inspectors Inspectors => inspectors;
        public IList<StandInInspector> OpenInspectors => inspectors.Snapshot();

        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        public StandInExplorer ActiveExplorer() => explorer;

        Explorer _Application.ActiveExplorer() => explorer;

        /// <summary>
        /// Ignores ItemType and always gives a new mail item, where Outlook creates the kind of
        /// item asked for.
        /// </summary>
        public dynamic CreateItem(OlItemType ItemType) => new StandInMailItem(this);

        public NameSpace GetNamespace(string Type) => Type == "MAPI" ? session : throw new ArgumentException("Unknown namespace: " + Type);

        /// <summary>
        /// Only closes each open inspector without saving; unlike Outlook's Quit, nothing else
        /// shuts down.
        /// </summary>
        public void Quit()
        {
            foreach (StandInInspector i in inspectors.Snapshot())
                i.Close(OlInspectorClose.olDiscard);
        }

        internal void OnNewMailEx(string ids) => NewMailEx?.Invoke(ids);

        internal bool OnItemSend(object item)
        {
            bool cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return cancel;
        }

        internal void Opened(StandInInspector i)
        {
            i.IsOpen = true;
            inspectors.Put(i);
            inspectors.Raise(i);
        }

        internal void Closed(StandInInspector i) => inspectors.Take(i);
    }

    public class StandInNameSpace : NameSpace
    {
        internal readonly OutlookApplication app;
        internal readonly StandInAccounts accounts = new StandInAccounts();
        readonly Dictionary<string, object> ids = new Dictionary<string, object>();
        readonly StandInFolders folders;
        readonly StandInCategories categories = new StandInCategories();

        internal StandInNameSpace(OutlookApplication app)
        {
            this.app = app;
            folders = new StandInFolders(this, null, null);
        }

        public Accounts Accounts => accounts;
        public Categories Categories => categories;
        public Folders Folders => folders;
        public object MAPIOBJECT => this;
        public Recipient CurrentUser => DefaultAccount.CurrentUser;
        /// <summary>
        /// Here the first account in the profile file is the default, and CurrentUser and
        /// GetDefaultFolder follow it, not an account Outlook marks as default.
        /// </summary>
        internal StandInAccount DefaultAccount => (StandInAccount)accounts[1];
        internal StandInStore DefaultStore => DefaultAccount.store;

        internal void AddAccount(string address, OlAccountType type, string name)
        {
            var store = new StandInStore(this, address);
            store.Account = new StandInAccount(this, address, type, name, store);
            accounts.Put(store.Account);
            folders.Put(store.Root);
        }

        internal string Register(object o, string id = null)
        {
            id = id ?? Guid.NewGuid().ToString("N").ToUpperInvariant();
            lock (ids) ids[id] = o;
            return id;
        }

        internal void Unregister(string id)
        {
            lock (ids) ids.Remove(id);
        }

        T Lookup<T>(string id) where T : class
        {
            object o = null;
            lock (ids)
                if (id != null)
                    ids.TryGetValue(id, out o);
            return o as T ?? throw new COMException("The operation failed. An object could not be found.");
        }

        /// <summary>
        /// EntryIDStore is ignored, and only mail items registered with this session are found; any
        /// other ID, a folder's included, throws COMException.
        /// </summary>
        public dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null) => Lookup<StandInMailItem>(EntryIDItem);

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) => Lookup<StandInFolder>(EntryIDFolder);

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => DefaultStore.Default(FolderType);

        /// <summary>
        /// showProgressDialog is ignored.
        /// </summary>
        public void SendAndReceive(bool showProgressDialog) => MailDrop.Receive(this);

        internal StandInAccount FindAccount(string nameOrAddress) => accounts.Snapshot().FirstOrDefault(a =>
            string.Equals(a.SmtpAddress, nameOrAddress, StringComparison.OrdinalIgnoreCase) || a.DisplayName == nameOrAddress);

        internal StandInAddressEntry Entry(string name, string address)
        {
            var a = FindAccount(address);
            return new StandInAddressEntry(string.IsNullOrEmpty(name) ? address : name, address, a?.AccountType == OlAccountType.olExchange);
        }

        /// <summary>
        /// Accepts only IDs in the form StandInAddressEntry.ID builds, the hex of the UTF-8 bytes
        /// of "SMTP:" plus the address; any other ID, such as a binary MAPI entry ID, throws
        /// COMException here.
        /// </summary>
        public AddressEntry GetAddressEntryFromID(string ID)
        {
            try
            {
                byte[] b = Enumerable.Range(0, ID.Length / 2).Select(i => Convert.ToByte(ID.Substring(i * 2, 2), 16)).ToArray();
                string s = System.Text.Encoding.UTF8.GetString(b);
                if (s.StartsWith("SMTP:"))
                {
                    string address = s.Substring(5);
                    return Entry(FindAccount(address)?.DisplayName, address);
                }
            }
            catch (FormatException)
            {
            }
            throw new COMException("The operation failed. An object could not be found.");
        }
    }

    public class StandInAccount : Account
    {
        readonly StandInNameSpace session;
        internal readonly StandInStore store;

        internal StandInAccount(StandInNameSpace session, string address, OlAccountType type, string name, StandInStore store)
        {
            this.session = session;
            this.store = store;
            SmtpAddress = address;
            AccountType = type;
            DisplayName = name;
        }

        public OlAccountType AccountType { get; }
        public string DisplayName { get; }
        public string SmtpAddress { get; }
        public string UserName => SmtpAddress;
        public Store DeliveryStore => store;
        public NameSpace Session => session;
        public Recipient CurrentUser => new StandInRecipient(session, DisplayName, SmtpAddress, 0);
    }

    public class StandInAccounts : StandInList<StandInAccount>, Accounts
    {
        public Account this[object Index] => Index is string s
            ? Find(a => a.DisplayName == s) ?? throw new COMException("The account \"" + s + "\" does not exist.") : At(Index);
    }

    public class StandInStore : Store
    {
        readonly Dictionary<OlDefaultFolders, StandInFolder> defaults = new Dictionary<OlDefaultFolders, StandInFolder>();

        internal StandInStore(StandInNameSpace session, string name)
        {
            DisplayName = name;
            StoreID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Root = new StandInFolder(session, this, null, name);
            defaults[OlDefaultFolders.olFolderInbox] = Root.folders.Create("Inbox");
            defaults[OlDefaultFolders.olFolderSentMail] = Root.folders.Create("Sent Items");
            defaults[OlDefaultFolders.olFolderOutbox] = Root.folders.Create("Outbox");
            defaults[OlDefaultFolders.olFolderDeletedItems] = Root.folders.Create("Deleted Items");
            defaults[OlDefaultFolders.olFolderDrafts] = Root.folders.Create("Drafts");
            defaults[OlDefaultFolders.olFolderJunk] = Root.folders.Create("Junk E-mail");
        }

        internal StandInAccount Account;
        internal readonly StandInFolder Root;
        public string DisplayName { get; }
        public string StoreID { get; }

        public MAPIFolder GetRootFolder() => Root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Default(FolderType);

        /// <summary>
        /// Only the six folders made in the constructor exist; any other value throws
        /// KeyNotFoundException, not the COMException Outlook's failures raise.
        /// </summary>
        internal StandInFolder Default(OlDefaultFolders type) => defaults[type];
    }

    public class StandInFolder : Folder
    {
        internal readonly StandInNameSpace session;
        internal readonly StandInStore store;
        readonly StandInFolder parent;
        internal readonly StandInFolders folders;
        internal readonly List<StandInMailItem> items = new List<StandInMailItem>();
        internal ItemsEvents_ItemAddEventHandler itemAdd;
        internal string ViewXml = StandInTableView.DefaultXml;

        internal StandInFolder(StandInNameSpace session, StandInStore store, StandInFolder parent, string name)
        {
            this.session = session;
            this.store = store;
            this.parent = parent;
            Name = name;
            EntryID = session.Register(this);
            folders = new StandInFolders(session, store, this);
        }

        public string Name { get; }
        public string EntryID { get; }
        public string FolderPath => parent == null ? "\\\\" + Name : parent.FolderPath + "\\" + Name;
        public Folders Folders => folders;
        public Items Items => new StandInItems(this);
        public Store Store => store;
        public View CurrentView => new StandInTableView(this);
        public Views Views => new StandInViews(CurrentView);
        public OlItemType DefaultItemType => OlItemType.olMailItem;
        public string DefaultMessageClass => "IPM.Note";

        internal void Put(StandInMailItem item)
        {
            lock (items) items.Add(item);
            itemAdd?.Invoke(item);
        }

        internal void Take(StandInMailItem item)
        {
            lock (items) items.Remove(item);
        }
    }

    public class StandInFolders : StandInList<StandInFolder>, Folders
    {
        readonly StandInNameSpace session;
        readonly StandInStore store;
        readonly StandInFolder parent;

        internal StandInFolders(StandInNameSpace session, StandInStore store, StandInFolder parent)
        {
            this.session = session;
            this.store = store;
            this.parent = parent;
        }

        /// <summary>
        /// Type is ignored, so every new folder holds mail items; Outlook uses it to pick the
        /// folder's item kind.
        /// </summary>
        public MAPIFolder Add(string Name, object Type = null)
        {
            lock (list)
                return Named(Name) == null ? Create(Name) : throw new COMException("Cannot create the folder \"" + Name + "\": it exists.");
        }

        internal StandInFolder Create(string name)
        {
            var f = new StandInFolder(session, store ?? session.DefaultStore, parent, name);
            Put(f);
            return f;
        }

        // The session's folders answer null for an unknown name, as the add-in expects; a folder's sub-folders throw.
        public MAPIFolder this[object Index] => Index is string s ? Named(s) ?? (parent == null ? null : throw new COMException("The folder \"" + s + "\" was not found.")) : At(Index);

        StandInFolder Named(string name) => Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class StandInItems : Items
    {
        readonly StandInFolder folder;
        System.Reflection.PropertyInfo sortBy;
        bool descending;

        internal StandInItems(StandInFolder folder)
        {
            this.folder = folder;
        }

        public int Count
        {
            get { lock (folder.items) return folder.items.Count; }
        }

        /// <summary>
        /// Handlers are kept on the folder, not on this Items object, so they keep firing after it
        /// is dropped; in Outlook, ItemAdd stops firing once the Items object is garbage-collected.
        /// </summary>
        public event ItemsEvents_ItemAddEventHandler ItemAdd
        {
            add { lock (folder) folder.itemAdd += value; }
            remove { lock (folder) folder.itemAdd -= value; }
        }

        public void Sort(string Property, object Descending = null)
        {
            // Only public properties of StandInMailItem can be sorted on, with surrounding square
            // brackets trimmed, as in "[ReceivedTime]"; any other name throws COMException, and
            // Descending counts only when it is a bool true.
            sortBy = typeof(StandInMailItem).GetProperty(Property.Trim('[', ']')) ?? throw new COMException("Unknown property: " + Property);
            descending = Descending is bool d && d;
        }

        public dynamic this[object Index] => List()[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => List().GetEnumerator();

        List<StandInMailItem> List()
        {
            List<StandInMailItem> l;
            lock (folder.items) l = new List<StandInMailItem>(folder.items);
            if (sortBy == null)
                return l;
            return (descending ? l.OrderByDescending(i => sortBy.GetValue(i)) : l.OrderBy(i => sortBy.GetValue(i))).ToList();
        }
    }

    public class StandInCategories : StandInList<StandInCategory>, Categories
    {
        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            lock (list)
            {
                if (this[Name] != null)
                    throw new COMException("The category \"" + Name + "\" exists.");
                // ShortcutKey is ignored, unlike Outlook, which gives the new category that
                // shortcut.
                var c = new StandInCategory(Name, Color == null || Color is System.Reflection.Missing ? OlCategoryColor.olCategoryColorNone : (OlCategoryColor)Convert.ToInt32(Color));
                list.Add(c);
                return c;
            }
        }

        public Category this[object Index] => Index is string s ? Find(c => string.Equals(c.Name, s, StringComparison.OrdinalIgnoreCase)) : At(Index);
    }

    public class StandInCategory : Category
    {
        internal StandInCategory(string name, OlCategoryColor color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public OlCategoryColor Color { get; }
    }

    public class StandInAddressEntry : AddressEntry
    {
        readonly bool exchange;

        internal StandInAddressEntry(string name, string address, bool exchange)
        {
            Name = name;
            Address = address;
            this.exchange = exchange;
            PropertyAccessor = new StandInPropertyAccessor(StandInMailItem.NewStore());
            PropertyAccessor.SetProperty(StandInMailItem.Tag(0x39FE001E), address);
            PropertyAccessor.SetProperty(StandInMailItem.Tag(0x3001001E), name);
        }

        public string Name { get; }
        public string Address { get; }
        public string ID => string.Concat(System.Text.Encoding.UTF8.GetBytes("SMTP:" + Address).Select(b => b.ToString("X2")));
        public OlAddressEntryUserType AddressEntryUserType => exchange ? OlAddressEntryUserType.olExchangeUserAddressEntry : OlAddressEntryUserType.olSmtpAddressEntry;
        public PropertyAccessor PropertyAccessor { get; }

        public ExchangeUser GetExchangeUser() => exchange ? new StandInExchangeUser(Address) : null;
    }

    public class StandInExchangeUser : ExchangeUser
    {
        internal StandInExchangeUser(string address)
        {
            PrimarySmtpAddress = address;
        }

        public string PrimarySmtpAddress { get; }
    }

    public class StandInRecipient : Recipient
    {
        readonly StandInNameSpace session;

        internal StandInRecipient(StandInNameSpace session, string name, string address, int type)
        {
            this.session = session;
            Name = name;
            Address = address;
            Type = type;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public int Type { get; set; }
        public bool Resolved => Address != null;
        public AddressEntry AddressEntry => Resolve() ? session.Entry(Name, Address) : null;

        /// <summary>
        /// Resolves only against the profile's accounts, matched by address or display name, or by
        /// parsing the name with MimeKit as a mailbox containing '@'; Outlook resolves against its
        /// address books.
        /// </summary>
        public bool Resolve()
        {
            if (Address != null)
                return true;
            var a = session.FindAccount(Name);
            if (a != null)
                Address = a.SmtpAddress;
            else if (MimeKit.MailboxAddress.TryParse(Name, out var m) && m.Address.Contains("@"))
            {
                Address = m.Address;
                Name = string.IsNullOrEmpty(m.Name) ? m.Address : m.Name;
            }
            return Address != null;
        }
    }

    public class StandInRecipients : StandInList<StandInRecipient>, Recipients
    {
        readonly StandInNameSpace session;

        internal StandInRecipients(StandInNameSpace session)
        {
            this.session = session;
        }

        public Recipient this[object Index] => At(Index);

        public Recipient Add(string Name)
        {
            var r = new StandInRecipient(session, Name, null, 1);
            Put(r);
            return r;
        }

        public bool ResolveAll() => Snapshot().Count(r => !r.Resolve()) == 0;

        internal string Names(int type) => string.Join("; ", Snapshot().Where(r => r.Type == type).Select(r => r.Name));

        internal void SetNames(int type, string names)
        {
            lock (list)
            {
                list.RemoveAll(r => r.Type == type);
                foreach (string n in (names ?? "").Split(';', ',').Select(n => n.Trim()).Where(n => n.Length > 0))
                    list.Add(new StandInRecipient(session, n, null, type));
            }
        }
    }
}
