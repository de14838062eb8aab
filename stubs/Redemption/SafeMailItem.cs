// Stand-in for the Redemption library's mail objects (SafeMailItem, RDOMail, recipients, attachments, user
// properties), reading and writing the Outlook stand-in's mail item.
using System;
using System.Collections;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public interface _ISafeItem
    {
    }

    public interface _IBaseItem
    {
    }

    public interface IRDOMail
    {
        object this[int PropTag] { get; set; }
    }

    public class SafeMailItem : ISafeMailItem
    {
        internal object Target;

        protected Outlook.MailItem Mail => (Outlook.MailItem)Target;

        public dynamic Item
        {
            get => Target == null ? null : new LateBoundItem(Target);
            set => Target = value is LateBoundItem l ? l.Target : (object)value;
        }

        [IndexerName("Value")]
        public object this[int PropTag]
        {
            get => MapiProps.Get(Target, PropTag);
            set => MapiProps.Set(Target, PropTag, value);
        }

        public FieldsIndexer Fields => new FieldsIndexer { Target = Target };

        public int GetIDsFromNames(string GUID, object ID) => MapiProps.GetID(GUID, ID);

        public string Body
        {
            get => Mail.Body;
            set => Mail.Body = value;
        }

        public string HTMLBody
        {
            get => Mail.HTMLBody;
            set => Mail.HTMLBody = value;
        }

        public string RTFBody
        {
            get => System.Text.Encoding.ASCII.GetString(Mail.RTFBody);
            set => Mail.RTFBody = System.Text.Encoding.ASCII.GetBytes(value);
        }

        public string SenderEmailAddress => Mail.SenderEmailAddress;

        public SafeRecipients Recipients => new SafeRecipients { List = Mail.Recipients };

        public Attachments Attachments => new Attachments { List = Mail.Attachments };

        // The transport's name for the receiving mailbox: the name its recipient line carries.
        public string ReceivedByName
        {
            get
            {
                string id = Mail.ReceivedByEntryID;
                var entry = string.IsNullOrEmpty(id) ? null : Mail.Session.GetAddressEntryFromID(id);
                if (entry == null)
                    return null;
                var r = Recipients.Cast<SafeRecipient>().FirstOrDefault(x => string.Equals(x.AddressEntry.SMTPAddress, entry.Address, StringComparison.OrdinalIgnoreCase));
                return r != null ? r.Name : entry.Name;
            }
        }
    }

    public class RDOMail : SafeMailItem, IRDOMail
    {
        public RDOAccount Account => RDOAccount.For(Mail.SendUsingAccount);

        public new RDOAttachments Attachments => new RDOAttachments { List = Mail.Attachments };

        public RDOUserProperties UserProperties => new RDOUserProperties { List = Mail.UserProperties };

        public string Subject
        {
            get => Mail.Subject;
            set => Mail.Subject = value;
        }

        public int BodyFormat
        {
            get => (int)Mail.BodyFormat;
            set => Mail.BodyFormat = (Outlook.OlBodyFormat)value;
        }

        public string EntryID => Mail.EntryID;

        public string ReceivedByEntryID => Mail.ReceivedByEntryID;

        public dynamic SaveSentMessageFolder => Mail.SaveSentMessageFolder;

        public void Save() => Mail.Save();
    }

    public class FieldsIndexer
    {
        internal object Target;

        public object this[int PropTag]
        {
            get => MapiProps.Get(Target, PropTag);
            set => MapiProps.Set(Target, PropTag, value);
        }
    }

    // SafeMailItem.Item: the Outlook item reached late-bound as through IDispatch (numbers in and out of enum
    // properties; "Account" is the account the item belongs to).
    public class LateBoundItem : DynamicObject
    {
        internal readonly object Target;

        internal LateBoundItem(object target)
        {
            Target = target;
        }

        MemberInfo[] Members(string name, MemberTypes kind)
        {
            var t = Target.GetType();
            return new[] { t }.Concat(t.GetInterfaces())
                .SelectMany(i => i.GetMember(name, kind, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)).ToArray();
        }

        PropertyInfo Property(string name) => Members(name, MemberTypes.Property).Cast<PropertyInfo>().FirstOrDefault(p => p.GetIndexParameters().Length == 0);

        static object Out(object v) => v is Enum ? Convert.ToInt32(v) : v;

        static object In(object v, Type t) => v == null || t.IsInstanceOfType(v) ? v : t.IsEnum ? Enum.ToObject(t, v) : Convert.ChangeType(v, t);

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var p = Property(binder.Name);
            if (p == null && binder.Name.Equals("Account", StringComparison.OrdinalIgnoreCase) && Target is Outlook.MailItem m)
            {
                result = m.SendUsingAccount;
                return true;
            }
            result = p == null ? null : Out(p.GetValue(Target));
            return p != null;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var p = Property(binder.Name);
            p?.SetValue(Target, In(value, p.PropertyType));
            return p != null;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var m = Members(binder.Name, MemberTypes.Method).Cast<MethodInfo>().FirstOrDefault(x => x.GetParameters().Length == args.Length);
            result = m == null ? null : Out(m.Invoke(Target, args.Select((a, i) => In(a, m.GetParameters()[i].ParameterType)).ToArray()));
            return m != null;
        }
    }

    public class SafeRecipients : IEnumerable
    {
        internal Outlook.Recipients List;

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= List.Count; i++)
                yield return new SafeRecipient(List[i]);
        }
    }

    public class SafeRecipient : ISafeRecipient
    {
        readonly Outlook.Recipient recipient;

        internal SafeRecipient(Outlook.Recipient r)
        {
            recipient = r;
            AddressEntry = new AddressEntry { SMTPAddress = r.Address };
        }

        public AddressEntry AddressEntry { get; set; }

        public string Name => recipient.Name;

        /// <summary>
        /// ShowDialog is ignored in this stub, so no dialog ever appears; Redemption can show the
        /// resolve dialog when it is true.
        /// </summary>
        public bool Resolve(bool ShowDialog = false)
        {
            bool ok = recipient.Resolve();
            AddressEntry = new AddressEntry { SMTPAddress = recipient.AddressEntry?.Address ?? recipient.Address };
            return ok;
        }
    }

    public class AddressEntry
    {
        public string SMTPAddress { get; internal set; }
    }

    public class RDOUserProperties
    {
        internal Outlook.UserProperties List;

        public int Count => List.Count;

        public RDOUserProperty this[int Index] => new RDOUserProperty { Property = List[Index] };

        public RDOUserProperty Add(string Name, rdoUserPropertyType Type, bool AddToFolder) =>
            new RDOUserProperty { Property = List.Add(Name, (Outlook.OlUserPropertyType)(int)Type, AddToFolder) };
    }

    public class RDOUserProperty
    {
        internal Outlook.UserProperty Property;

        public string Name => Property.Name;

        public object Value
        {
            get => Property.Value;
            set => Property.Value = value;
        }
    }

    public class AttachmentList<T> : IEnumerable where T : Attachment, new()
    {
        internal Outlook.Attachments List;

        public int Count => List.Count;

        [IndexerName("Entry")]
        public T this[int Index] => new T { Source = List[Index], Parent = List };

        public T Item(int Index) => this[Index];

        public T Add(object Source, object Type, object Position, object DisplayName) =>
            new T { Source = List.Add(Source, Type, Position, DisplayName), Parent = List };

        public void Remove(int Index) => List.Remove(Index);

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++)
                yield return this[i];
        }
    }

    public class Attachments : AttachmentList<Attachment>
    {
    }

    public class RDOAttachments : AttachmentList<RDOAttachment>
    {
    }

    public class Attachment
    {
        internal Outlook.Attachment Source;
        internal Outlook.Attachments Parent;

        public string DisplayName => Source.DisplayName;

        public string FileName => Source.FileName ?? "";

        public object AsArray
        {
            get
            {
                string path = System.IO.Path.GetTempFileName();
                try
                {
                    Source.SaveAsFile(path);
                    return System.IO.File.ReadAllBytes(path);
                }
                finally
                {
                    System.IO.File.Delete(path);
                }
            }
        }

        public void Delete()
        {
            for (int i = 1; i <= Parent.Count; i++)
                if (ReferenceEquals(Parent[i], Source))
                {
                    Parent.Remove(i);
                    return;
                }
            throw new InvalidOperationException("The attachment has already been deleted.");
        }
    }

    public class RDOAttachment : Attachment
    {
    }
}
