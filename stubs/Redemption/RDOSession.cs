// Stand-in for the Redemption library (RedemptionLoader, RDOSession, MAPIUtils and MAPI property tags),
// working on the Outlook stand-in's objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public static class RedemptionLoader
    {
        /// <summary>
        /// Setting these locations loads nothing in this stub; Redemption's loader uses them to
        /// find its library.
        /// </summary>
        public static string DllLocation64Bit { get; set; }
        public static string DllLocation32Bit { get; set; }

        public static RDOSession new_RDOSession() => new RDOSession();

        public static SafeMailItem new_SafeMailItem() => new SafeMailItem();

        public static MAPIUtils new_MAPIUtils() => new MAPIUtils();
    }

    public class RDOSession
    {
        Outlook.NameSpace session;

        public object MAPIOBJECT
        {
            set => session = (Outlook.NameSpace)value;
        }

        public bool LoggedOn => session != null;

        public IEnumerable Accounts => (session ?? throw new InvalidOperationException("The session is not logged on."))
            .Accounts.Cast<Outlook.Account>().Select(RDOAccount.For).ToList();

        /// <summary>
        /// Only mail items, accounts and a namespace are accepted here; Redemption also opens
        /// folders, stores and other item kinds.
        /// </summary>
        public dynamic GetRDOObjectFromOutlookObject(object OutlookObject)
        {
            switch (OutlookObject)
            {
                case Outlook.MailItem m:
                    return new RDOMail { Target = m };
                case Outlook.Account a:
                    return RDOAccount.For(a);
                case Outlook.NameSpace n:
                    session = n;
                    return this;
                default:
                    throw new ArgumentException("Not an Outlook object Redemption can open: " + OutlookObject);
            }
        }
    }

    public class MAPIUtils
    {
        public object MAPIOBJECT { get; set; }

        public object HrGetOneProp(object MAPIProp, int PropTag) => MapiProps.Get(MAPIProp, PropTag);
    }

    // MAPI property tags on an Outlook item's PropertyAccessor: named properties get ids from one table.
    static class MapiProps
    {
        const string InternetHeaders = "{00020386-0000-0000-C000-000000000046}";
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();

        public static int GetID(string guid, object name)
        {
            string set = new Guid(guid).ToString("B").ToUpperInvariant(), n = Convert.ToString(name);
            string key = set + (set == InternetHeaders ? n.ToLowerInvariant() : n);
            lock (ids)
            {
                if (!ids.TryGetValue(key, out int id))
                {
                    if (names.Count > 0x7FFF)
                        throw new InvalidOperationException("No named property ids left.");
                    ids[key] = id = 0x8000 + names.Count;
                    names.Add("http://schemas.microsoft.com/mapi/string/" + set + "/" + n);
                }
                return id << 16;
            }
        }

        // The schema names a tag may be stored under; PT_STRING8 and PT_UNICODE are the same string property.
        static string[] Names(int tag)
        {
            int id = (tag >> 16) & 0xFFFF, type = tag & 0xFFFF;
            lock (ids)
                if (id >= 0x8000 && id - 0x8000 < names.Count)
                    return new[] { names[id - 0x8000] };
            string Tag(int t) => "http://schemas.microsoft.com/mapi/proptag/0x" + t.ToString("X8");
            return type == 0x1E || type == 0x1F ? new[] { Tag(tag), Tag(tag ^ 1) } : new[] { Tag(tag) };
        }

        static bool TryGet(Outlook.PropertyAccessor pa, string name, out object value)
        {
            try
            {
                value = pa.GetProperty(name);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }

        static Outlook.PropertyAccessor Accessor(object item) => ((Outlook.MailItem)item).PropertyAccessor;

        public static object Get(object item, int tag)
        {
            var pa = Accessor(item);
            foreach (string n in Names(tag))
                if (TryGet(pa, n, out object v))
                    return v;
            return null;
        }

        public static void Set(object item, int tag, object value)
        {
            var pa = Accessor(item);
            string[] n = Names(tag);
            pa.SetProperty(n.FirstOrDefault(x => TryGet(pa, x, out _)) ?? n[0], value);
        }
    }
}
