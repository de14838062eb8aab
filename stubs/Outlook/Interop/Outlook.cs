// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the types and members the add-in uses.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemEvents_10_OpenEventHandler(ref bool Cancel);

    /// <summary>
    /// Declares only the members the add-in calls; Outlook's own interface has many more, so code
    /// that uses any other member will not compile against this stub.
    /// </summary>
    public interface _Application
    {
        Explorer ActiveExplorer();
        dynamic CreateItem(OlItemType ItemType);
        NameSpace GetNamespace(string Type);
        NameSpace Session { get; }
        Inspectors Inspectors { get; }
        void Quit();
    }

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    public interface Application : _Application, ApplicationEvents_11_Event
    {
    }

    public interface _NameSpace
    {
        Accounts Accounts { get; }
        Categories Categories { get; }
        Recipient CurrentUser { get; }
        Folders Folders { get; }
        AddressEntry GetAddressEntryFromID(string ID);
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null);
        dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null);
        object MAPIOBJECT { get; }
        void SendAndReceive(bool showProgressDialog);
    }

    public interface NameSpace : _NameSpace
    {
    }

    public interface Account
    {
        OlAccountType AccountType { get; }
        Recipient CurrentUser { get; }
        Store DeliveryStore { get; }
        string DisplayName { get; }
        NameSpace Session { get; }
        string SmtpAddress { get; }
    }

    public interface Accounts : IEnumerable
    {
        int Count { get; }
        Account this[object Index] { get; }
    }

    public interface AddressEntry
    {
        string Address { get; }
        OlAddressEntryUserType AddressEntryUserType { get; }
        ExchangeUser GetExchangeUser();
        string Name { get; }
        PropertyAccessor PropertyAccessor { get; }
    }

    public interface ExchangeUser
    {
        string PrimarySmtpAddress { get; }
    }

    public interface Attachment
    {
        string DisplayName { get; }
        string FileName { get; }
        void SaveAsFile(string Path);
    }

    public interface AttachmentSelection : IEnumerable
    {
        int Count { get; }
    }

    public interface Attachments : IEnumerable
    {
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
        int Count { get; }
        void Remove(int Index);
        Attachment this[object Index] { get; }
    }

    public interface Categories
    {
        Category Add(string Name, object Color = null, object ShortcutKey = null);
        int Count { get; }
        Category this[object Index] { get; }
    }

    public interface Category
    {
        string Name { get; }
        OlCategoryColor Color { get; }
    }

    public interface _Explorer
    {
        void AddToSelection(object Item);
        Application Application { get; }
        AttachmentSelection AttachmentSelection { get; }
        void ClearSelection();
        MAPIFolder CurrentFolder { get; set; }
        dynamic CurrentView { get; }
        bool IsItemSelectableInView(object Item);
        Selection Selection { get; }
        NameSpace Session { get; }
    }

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
    }

    public interface Explorer : _Explorer, ExplorerEvents_10_Event
    {
    }

    public interface MAPIFolder
    {
        View CurrentView { get; }
        OlItemType DefaultItemType { get; }
        string DefaultMessageClass { get; }
        string EntryID { get; }
        string FolderPath { get; }
        Folders Folders { get; }
        Items Items { get; }
        string Name { get; }
        Store Store { get; }
        Views Views { get; }
    }

    public interface Folder : MAPIFolder
    {
    }

    public interface Folders : IEnumerable
    {
        MAPIFolder Add(string Name, object Type = null);
        int Count { get; }
        MAPIFolder this[object Index] { get; }
    }

    public interface FormRegion
    {
        bool Visible { get; set; }
    }

    public interface _Inspector
    {
        AttachmentSelection AttachmentSelection { get; }
        void Close(OlInspectorClose SaveMode);
        object CurrentItem { get; }
        OlEditorType EditorType { get; }
        int Height { get; set; }
        int Left { get; set; }
        int Top { get; set; }
        int Width { get; set; }
        dynamic WordEditor { get; }
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public interface Inspector : _Inspector, InspectorEvents_10_Event
    {
    }

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    public interface Inspectors : InspectorsEvents_Event, IEnumerable
    {
        int Count { get; }
        Inspector this[object Index] { get; }
    }

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_OpenEventHandler Open;
    }

    public interface _Items : IEnumerable
    {
        int Count { get; }
        void Sort(string Property, object Descending = null);
        dynamic this[object Index] { get; }
    }

    public interface ItemsEvents_Event
    {
        event ItemsEvents_ItemAddEventHandler ItemAdd;
    }

    public interface Items : _Items, ItemsEvents_Event
    {
    }

    public interface _MailItem
    {
        Application Application { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        string Categories { get; set; }
        string CC { get; set; }
        void Close(OlInspectorClose SaveMode);
        void Delete();
        void Display(object Modal = null);
        string EntryID { get; }
        Inspector GetInspector { get; }
        string HTMLBody { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; }
        object Move(MAPIFolder DestFldr);
        dynamic Parent { get; }
        PropertyAccessor PropertyAccessor { get; }
        dynamic RTFBody { get; set; }
        string ReceivedByEntryID { get; }
        DateTime ReceivedTime { get; }
        Recipients Recipients { get; }
        void Save();
        MAPIFolder SaveSentMessageFolder { get; }
        void Send();
        Account SendUsingAccount { get; set; }
        AddressEntry Sender { get; }
        string SenderEmailAddress { get; }
        string SenderEmailType { get; }
        string SenderName { get; }
        NameSpace Session { get; }
        string Subject { get; set; }
        string To { get; set; }
        UserProperties UserProperties { get; }
    }

    public interface MailItem : _MailItem, ItemEvents_10_Event
    {
    }

    public interface NavigationGroup
    {
        string Name { get; }
    }

    public interface NavigationModule
    {
    }

    public interface OutlookBarShortcut
    {
        string Name { get; }
    }

    public interface PropertyAccessor
    {
        object GetProperty(string SchemaName);
        void SetProperty(string SchemaName, object Value);
    }

    public interface Recipient
    {
        string Address { get; }
        AddressEntry AddressEntry { get; }
        string Name { get; }
        bool Resolve();
        bool Resolved { get; }
        int Type { get; set; }
    }

    public interface Recipients
    {
        Recipient Add(string Name);
        int Count { get; }
        bool ResolveAll();
        Recipient this[object Index] { get; }
    }

    /// <summary>
    /// Selection here is not IEnumerable, unlike Outlook's, so it can be walked only through Count
    /// and the 1-based indexer, not with foreach.
    /// </summary>
    public interface Selection
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface Store
    {
        string DisplayName { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetRootFolder();
        string StoreID { get; }
    }

    public interface View
    {
        void Apply();
        string Name { get; }
        void Save();
        OlViewType ViewType { get; }
        string XML { get; set; }
    }

    public interface TableView : View
    {
        int MaxLinesInMultiLineView { get; set; }
        OlMultiLine MultiLine { get; set; }
        int MultiLineWidth { get; set; }
        ViewFields ViewFields { get; }
    }

    /// <summary>
    /// Views here offers only enumeration; Outlook's Views also has Count, an indexer, Add and
    /// Remove.
    /// </summary>
    public interface Views : IEnumerable
    {
    }

    public interface ViewField
    {
        ColumnFormat ColumnFormat { get; }
    }

    public interface ViewFields
    {
        ViewField Add(string PropertyName);
        ViewField this[object Index] { get; }
    }

    public interface ColumnFormat
    {
        int Width { get; set; }
    }

    public interface UserProperties
    {
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
        int Count { get; }
        UserProperty this[object Index] { get; }
    }

    public interface UserProperty
    {
        string Name { get; }
        object Value { get; set; }
    }

    /// <summary>
    /// OlAccountType lacks olEas (4), which Outlook defines, so an Exchange ActiveSync account
    /// cannot be named in this stub.
    /// </summary>
    public enum OlAccountType { olExchange = 0, olImap = 1, olPop3 = 2, olHttp = 3, olOtherAccount = 5 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30 }
    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }
    public enum OlCategoryColor { olCategoryColorNone = -1, olCategoryColorBlack = 15 }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16, olFolderJunk = 23 }
    /// <summary>
    /// OlEditorType holds only the Word editor; Outlook also defines the plain text, HTML and RTF
    /// editors as 1 to 3.
    /// </summary>
    public enum OlEditorType { olEditorWord = 4 }
    public enum OlFormatText { olFormatTextText = 1 }
    public enum OlFormatYesNo { olFormatYesNoIcon = 4 }
    public enum OlFormRegionMode { olFormRegionRead = 0, olFormRegionCompose = 1 }
    public enum OlFormRegionSize { olFormRegionTypeSeparate = 0, olFormRegionTypeAdjoining = 1 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
    /// <summary>
    /// OlItemType holds only mail items; Outlook also defines appointment, contact, task and other
    /// item types.
    /// </summary>
    public enum OlItemType { olMailItem = 0 }
    public enum OlMultiLine { olWidthMultiLine = 0, olAlwaysSingleLine = 1, olAlwaysMultiLine = 2 }
    public enum OlUserPropertyType { olText = 1, olYesNo = 6 }
    public enum OlViewType { olTableView = 0 }
}
