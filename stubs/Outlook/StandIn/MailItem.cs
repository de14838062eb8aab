// Stand-in for Outlook's mail items: bodies, recipients, attachments, user properties and the MAPI property store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using MimeKit.Text;

namespace OutlookStandIn
{
    public class StandInMailItem : MailItem
    {
        internal const string HeaderSet = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
        internal const string PublicSet = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
        const string TagSet = "http://schemas.microsoft.com/mapi/proptag/";

        readonly OutlookApplication app;
        internal readonly StandInRecipients recipients;
        internal readonly StandInAttachments attachments = new StandInAttachments();
        internal readonly List<string> userProps = new List<string>();
        internal StandInFolder folder;
        internal StandInAccount account;
        internal StandInInspector inspector;
        internal string senderName, senderAddress;
        OlBodyFormat format = OlBodyFormat.olFormatPlain;
        string body = "";

        internal StandInMailItem(OutlookApplication app)
        {
            this.app = app;
            recipients = new StandInRecipients(app.session);
            UserProperties = new StandInUserProperties(this);
            PropertyAccessor = new StandInPropertyAccessor(Properties);
        }

        internal static string Tag(int tag) => TagSet + "0x" + tag.ToString("X8");

        internal static IDictionary<string, object> NewStore() => new ConcurrentDictionary<string, object>(new SchemaNames());

        public IDictionary<string, object> Properties { get; } = NewStore();
        public PropertyAccessor PropertyAccessor { get; }
        public UserProperties UserProperties { get; }
        public Application Application => app;
        public NameSpace Session => app.session;
        public Attachments Attachments => attachments;
        public Recipients Recipients => recipients;
        public string EntryID { get; private set; } = "";
        /// <summary>
        /// MessageClass is fixed to IPM.Note and cannot be set here, while Outlook lets code change
        /// an item's message class.
        /// </summary>
        public string MessageClass => "IPM.Note";
        public bool Sent { get; internal set; }
        public string Subject { get; set; } = "";
        string categories = "";
        bool gone;

        // Outlook keeps the categories as a list: entries are trimmed and empty ones dropped.
        public string Categories
        {
            get => Live().categories;
            set => Live().categories = string.Join(", ", (value ?? "").Split(',').Select(c => c.Trim()).Where(c => c.Length > 0));
        }

        // As in Outlook, an item object is unusable once its item is deleted.
        StandInMailItem Live() => gone ? throw new COMException("The item has been moved or deleted.") : this;
        public DateTime ReceivedTime { get; internal set; } = new DateTime(4501, 1, 1);
        public DateTime LastModificationTime { get; private set; } = DateTime.Now;
        public string ReceivedByEntryID { get; internal set; } = "";
        public string SenderEmailAddress => senderAddress ?? "";
        public string SenderName => senderName ?? "";
        public string SenderEmailType => senderAddress == null ? "" : "SMTP";
        public AddressEntry Sender => senderAddress == null ? null : app.session.Entry(senderName, senderAddress);
        public object MAPIOBJECT => this;
        public dynamic Parent => folder ?? SendingAccount.store.Default(OlDefaultFolders.olFolderDrafts);
        public Inspector GetInspector => inspector ?? (inspector = new StandInInspector(app, this));
        public MAPIFolder SaveSentMessageFolder => SendingAccount.store.Default(OlDefaultFolders.olFolderSentMail);
        internal StandInAccount SendingAccount => (StandInAccount)SendUsingAccount ?? app.session.DefaultAccount;

        public event ItemEvents_10_OpenEventHandler Open;

        public Account SendUsingAccount
        {
            get => account ?? folder?.store.Account;
            set => account = (StandInAccount)value;
        }

        public string To
        {
            get => recipients.Names(1);
            set => recipients.SetNames(1, value);
        }

        public string CC
        {
            get => recipients.Names(2);
            set => recipients.SetNames(2, value);
        }

        public string Body
        {
            get => format == OlBodyFormat.olFormatHTML ? HtmlToText(body)
                : format == OlBodyFormat.olFormatRichText ? RtfToText(body) : body;
            set => body = format == OlBodyFormat.olFormatHTML ? TextToHtml(value)
                : format == OlBodyFormat.olFormatRichText ? TextToRtf(value) : value ?? "";
        }

        public string HTMLBody
        {
            get => format == OlBodyFormat.olFormatHTML ? body : TextToHtml(Body);
            set
            {
                format = OlBodyFormat.olFormatHTML;
                body = value ?? "";
            }
        }

        // As in Outlook, the RTF comes and goes as a byte array.
        public dynamic RTFBody
        {
            get => Encoding.ASCII.GetBytes(Rtf);
            set
            {
                format = OlBodyFormat.olFormatRichText;
                body = Encoding.ASCII.GetString((byte[])value ?? new byte[0]);
            }
        }

        internal string Rtf => format == OlBodyFormat.olFormatRichText ? body : TextToRtf(Body);

        public OlBodyFormat BodyFormat
        {
            get => format;
            set
            {
                string b = value == OlBodyFormat.olFormatHTML ? HTMLBody : value == OlBodyFormat.olFormatRichText ? Rtf : Body;
                format = value;
                body = b;
            }
        }

        public void Save()
        {
            Live();
            recipients.ResolveAll();
            if (folder == null)
                Place(SendingAccount.store.Default(OlDefaultFolders.olFolderDrafts));
            LastModificationTime = DateTime.Now;
        }

        public object Move(MAPIFolder DestFldr)
        {
            Live();
            Place((StandInFolder)DestFldr);
            return this;
        }

        public void Delete()
        {
            if (Live().folder == null)
                return;
            var bin = folder.store.Default(OlDefaultFolders.olFolderDeletedItems);
            folder.Take(this);
            gone = true;
            if (folder != bin)
            {
                // The item in Deleted Items keeps its entry id but is another object.
                var moved = (StandInMailItem)MemberwiseClone();
                moved.folder = null;
                moved.gone = false;
                app.session.Register(moved, EntryID);
                moved.Place(bin);
                return;
            }
            folder = null;
            app.session.Unregister(EntryID);
        }

        internal void Place(StandInFolder f)
        {
            if (EntryID == "")
                EntryID = app.session.Register(this);
            folder?.Take(this);
            folder = f;
            LastModificationTime = DateTime.Now;
            f.Put(this);
        }

        /// <summary>
        /// The Modal argument is ignored, so the call always returns at once, while Outlook's modal
        /// Display does not return until the inspector is closed.
        /// </summary>
        public void Display(object Modal = null)
        {
            var i = (StandInInspector)GetInspector;
            if (i.IsOpen)
                return;
            app.Opened(i);
            bool cancel = false;
            Open?.Invoke(ref cancel);
            if (cancel)
                i.Shut();
        }

        public void Close(OlInspectorClose SaveMode)
        {
            // Every mode but olDiscard saves here, so olPromptForSave saves without asking, while
            // Outlook asks the user first.
            if (SaveMode != OlInspectorClose.olDiscard)
                Save();
            inspector?.Shut();
        }

        /// <summary>
        /// Here the message is written to the drop folder at once, and the same object stays usable
        /// in Sent Items afterwards. In Outlook the item goes out through the Outbox, and the
        /// object can no longer be used after Send.
        /// </summary>
        public void Send()
        {
            if (recipients.Count == 0)
                throw new COMException("There must be at least one name in the To, Cc, or Bcc box.");
            if (!recipients.ResolveAll())
                throw new COMException("Outlook does not recognize one or more names.");
            if (app.OnItemSend(this))
                return;
            var from = SendingAccount;
            account = from;
            Sent = true;
            senderName = from.DisplayName;
            senderAddress = from.SmtpAddress;
            ReceivedTime = DateTime.Now;
            Properties[Tag(0x1035001E)] = "<" + MailDrop.Send(this, from, app.DropFolder) + ">";
            inspector?.Shut();
            Place(from.store.Default(OlDefaultFolders.olFolderSentMail));
        }

        static string HtmlToText(string html)
        {
            var sb = new StringBuilder();
            var tokenizer = new HtmlTokenizer(new StringReader(html));
            bool hidden = false;
            while (tokenizer.ReadNextToken(out HtmlToken token))
            {
                if (token is HtmlTagToken tag && (tag.Id == HtmlTagId.Style || tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Title))
                    hidden = !tag.IsEndTag;
                else if (token is HtmlTagToken t && (t.Id == HtmlTagId.Br || t.IsEndTag && Blocks.Contains(t.Id)))
                    sb.Append('\n');
                else if (token is HtmlDataToken data && !hidden)
                    sb.Append(Regex.Replace(data.Data, @"\s+", " "));
            }
            return string.Join("\r\n", sb.ToString().Trim().Split('\n').Select(l => l.Trim()));
        }

        static string TextToHtml(string text) => new MimeKit.Text.TextToHtml().Convert(text ?? "");

        static string TextToRtf(string text)
        {
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\f0 ");
            foreach (char c in (text ?? "").Replace("\r\n", "\n"))
                sb.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c == '\n' ? "\\par\r\n" : c > 127 ? "\\u" + (short)c + "?" : c.ToString());
            return sb.Append('}').ToString();
        }

        static string RtfToText(string rtf)
        {
            var sb = new StringBuilder();
            var groups = new Stack<bool>();
            bool skip = false, dropNext = false;
            foreach (Match m in Regex.Matches(rtf ?? "", @"\\([a-z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\(.)|([{}])|[\r\n]+|[^\\{}\r\n]+"))
            {
                string word = m.Groups[1].Value;
                if (m.Groups[5].Success)
                    skip = m.Value == "{" ? Push(groups, skip) : groups.Count > 0 && groups.Pop();
                else if (word == "fonttbl" || word == "colortbl" || word == "stylesheet" || word == "info" || m.Groups[4].Value == "*")
                    skip = true;
                else if (skip || m.Value[0] == '\r' || m.Value[0] == '\n')
                    continue;
                else if (word == "par" || word == "line")
                    sb.Append("\r\n");
                else if (word == "tab")
                    sb.Append('\t');
                else if (word == "u")
                {
                    sb.Append((char)(ushort)short.Parse(m.Groups[2].Value));
                    dropNext = true;
                }
                else if (m.Groups[3].Success)
                    sb.Append((char)Convert.ToInt32(m.Groups[3].Value, 16));
                else if (m.Groups[4].Success)
                    sb.Append(m.Groups[4].Value);
                else if (word.Length == 0)
                {
                    sb.Append(dropNext ? m.Value.Substring(1) : m.Value);
                    dropNext = false;
                }
            }
            return sb.ToString();
        }

        static readonly HtmlTagId[] Blocks = { HtmlTagId.P, HtmlTagId.Div, HtmlTagId.TR, HtmlTagId.LI, HtmlTagId.Table,
            HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6 };

        static bool Push(Stack<bool> groups, bool skip)
        {
            groups.Push(skip);
            return skip;
        }

        class SchemaNames : IEqualityComparer<string>
        {
            static string Key(string s) => s.StartsWith(HeaderSet, StringComparison.OrdinalIgnoreCase)
                || s.StartsWith(TagSet, StringComparison.OrdinalIgnoreCase) ? s.ToLowerInvariant() : s;

            public bool Equals(string a, string b) => Key(a) == Key(b);

            public int GetHashCode(string s) => Key(s).GetHashCode();
        }
    }

    public class StandInPropertyAccessor : PropertyAccessor
    {
        readonly IDictionary<string, object> store;

        internal StandInPropertyAccessor(IDictionary<string, object> store)
        {
            this.store = store;
        }

        public object GetProperty(string SchemaName) => store.TryGetValue(SchemaName, out object v)
            ? v : throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");

        /// <summary>
        /// Any name and value are stored here, while Outlook refuses to set read-only properties.
        /// </summary>
        public void SetProperty(string SchemaName, object Value) => store[SchemaName] = Value;
    }

    public class StandInAttachments : StandInList<StandInAttachment>, Attachments
    {
        public Attachment this[object Index] => At(Index);

        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var a = Source is StandInAttachment s ? new StandInAttachment(s.FileName, s.DisplayName, s.Data)
                : new StandInAttachment(Path.GetFileName((string)Source), null, File.ReadAllBytes((string)Source));
            if (DisplayName is string d)
                a.DisplayName = d;
            Put(a);
            return a;
        }

        public void Remove(int Index)
        {
            lock (list) list.RemoveAt(Index - 1);
        }
    }

    public class StandInAttachment : Attachment
    {
        internal StandInAttachment(string fileName, string displayName, byte[] data)
        {
            FileName = fileName;
            DisplayName = displayName ?? fileName;
            Data = data;
        }

        public string FileName { get; }
        public string DisplayName { get; set; }
        public byte[] Data { get; }

        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, Data);
    }

    public class StandInUserProperties : UserProperties
    {
        readonly StandInMailItem item;

        internal StandInUserProperties(StandInMailItem item)
        {
            this.item = item;
        }

        public int Count
        {
            get { lock (item.userProps) return item.userProps.Count; }
        }

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            lock (item.userProps)
            {
                if (!item.userProps.Contains(Name))
                {
                    item.userProps.Add(Name);
                    // Every type but yes/no starts as an empty string here, while Outlook starts a
                    // number property at 0.
                    item.Properties[StandInMailItem.PublicSet + Name] = Type == OlUserPropertyType.olYesNo ? (object)false : "";
                }
            }
            return new StandInUserProperty(item, Name);
        }

        public UserProperty this[object Index]
        {
            get
            {
                lock (item.userProps)
                {
                    string n = Index is string s ? item.userProps.Find(p => string.Equals(p, s, StringComparison.OrdinalIgnoreCase))
                        : item.userProps[Convert.ToInt32(Index) - 1];
                    return n == null ? null : new StandInUserProperty(item, n);
                }
            }
        }
    }

    public class StandInUserProperty : UserProperty
    {
        readonly StandInMailItem item;

        internal StandInUserProperty(StandInMailItem item, string name)
        {
            this.item = item;
            Name = name;
        }

        public string Name { get; }

        public object Value
        {
            get => item.Properties[StandInMailItem.PublicSet + Name];
            set => item.Properties[StandInMailItem.PublicSet + Name] = value;
        }
    }
}
