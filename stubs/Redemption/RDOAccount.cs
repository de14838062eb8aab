// Stand-in for the Redemption library's accounts (RDOAccount and its kinds), read from the Outlook stand-in's
// profile accounts; server names come from the address's domain.
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    // Also an Outlook Account, so the add-in's cast of an RDOAccount to Outlook.Account holds.
    public class RDOAccount : Outlook.Account
    {
        internal Outlook.Account Source;

        internal static RDOAccount For(Outlook.Account a)
        {
            if (a == null || a is RDOAccount)
                return (RDOAccount)a;
            RDOAccount r;
            switch (a.AccountType)
            {
                case Outlook.OlAccountType.olPop3: r = new RDOPOP3Account(); break;
                case Outlook.OlAccountType.olImap: r = new RDOIMAPAccount(); break;
                case Outlook.OlAccountType.olHttp: r = new RDOHTTPAccount(); break;
                case Outlook.OlAccountType.olExchange: r = new RDOExchangeAccount(); break;
                default: r = new RDOAccount(); break;
            }
            r.Source = a;
            return r;
        }

        public string Name => Source.DisplayName;

        public virtual rdoAccountType AccountType => rdoAccountType.atOther;

        protected string Server(string kind) => kind + "." + Source.SmtpAddress.Substring(Source.SmtpAddress.IndexOf('@') + 1);

        Outlook.OlAccountType Outlook.Account.AccountType => Source.AccountType;
        Outlook.Recipient Outlook.Account.CurrentUser => Source.CurrentUser;
        Outlook.Store Outlook.Account.DeliveryStore => Source.DeliveryStore;
        string Outlook.Account.DisplayName => Source.DisplayName;
        Outlook.NameSpace Outlook.Account.Session => Source.Session;
        string Outlook.Account.SmtpAddress => Source.SmtpAddress;
    }

    public class RDOPOP3Account : RDOAccount
    {
        public override rdoAccountType AccountType => rdoAccountType.atPOP3;
        public string SMTPAddress => Source.SmtpAddress;
        public string POP3_Server => Server("pop3");
        public string SMTP_Server => Server("smtp");
    }

    public class RDOIMAPAccount : RDOAccount
    {
        public override rdoAccountType AccountType => rdoAccountType.atIMAP;
        public string SMTPAddress => Source.SmtpAddress;
        public string IMAP_Server => Server("imap");
        public string SMTP_Server => Server("smtp");
    }

    public class RDOHTTPAccount : RDOAccount
    {
        public override rdoAccountType AccountType => rdoAccountType.atHTTP;
        public string SMTPAddress => Source.SmtpAddress;
    }

    public class RDOLDAPAccount : RDOAccount
    {
        public override rdoAccountType AccountType => rdoAccountType.atLDAP;
        public string UserName => Source.SmtpAddress;
    }

    public class RDOExchangeAccount : RDOAccount
    {
        public override rdoAccountType AccountType => rdoAccountType.atExchange;
        public AddressEntry CurrentUser => new AddressEntry { SMTPAddress = Source.SmtpAddress };
        public RDOExchangeMailboxStore PrimaryStore => new RDOExchangeMailboxStore { ServerName = Server("exchange") };
    }

    public class RDOExchangeMailboxStore
    {
        public string ServerName { get; internal set; }
    }
}
