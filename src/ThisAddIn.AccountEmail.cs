/*
 * Finds the email address and account type of the account that received an Outlook mail item, and
 * pulls the Message-ID out of an item's transport headers. Both GetAccountEmail overloads follow
 * the same path. They get the item's Redemption account and compare its Name with the DisplayName
 * of each Outlook account, taking the address from GetSMTPAddress on a match. Otherwise they read
 * the address from the Redemption account subclass chosen by AccountType. The overloads differ in
 * whether the caller passes a SafeMailItem or an RDOMail; when that argument is null the method
 * builds its own from the mail's session and releases it again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OathMail.Client;
using OathMail.Client.Config;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;


namespace SolraTor
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {

        /// <summary>
        /// Returns the smtp address of the account that received the item and indicates the type of account it received the item from.
        /// </summary>
        public static string GetAccountEmail(Outlook.MailItem mail, SafeMailItem sitem, out Outlook.OlAccountType accountType)
        {
            
            // Records that this call created sitem and its session itself, so the finally block
            // releases only those and leaves a caller-supplied item for the caller.
            bool disposeSitem = false;

            String email;

            Outlook.Application app = mail.Application;
            Outlook.NameSpace namespace1 = app.Session;
            Outlook.Accounts accounts = namespace1.Accounts;
            RDOSession sess;

            if (sitem == null)
            {
                //REDEMPTION
                sess = RedemptionLoader.new_RDOSession();

                // Giving the RDOSession the Outlook namespace's MAPIOBJECT makes Redemption work
                // on the same MAPI session Outlook is already logged on to.
                object nsObj = namespace1.MAPIOBJECT;
                sess.MAPIOBJECT = nsObj;

                // Wrapping the Outlook mail in a SafeMailItem lets sitem.Item hand back the mail,
                // whose Account is read below.
                sitem = RedemptionLoader.new_SafeMailItem();
                sitem.Item = mail;
                disposeSitem = true;

                // The local MAPIOBJECT reference is released once it has been handed to the
                // session.
                if (nsObj != null && Marshal.IsComObject(nsObj))
                    Marshal.ReleaseComObject(nsObj);
                //END REDEMPTION
            }
            else {
                //REDEMPTION
                sess = RedemptionLoader.new_RDOSession();
                
                // The session is taken from the Outlook namespace through
                // GetRDOObjectFromOutlookObject.
                sess = sess.GetRDOObjectFromOutlookObject(namespace1);
                //END REDEMPTION
            }

            // The receiving account comes from the Outlook item's Account and is converted to its
            // Redemption counterpart, so that AccountType and the typed account subclasses below
            // can be used.
            RDOAccount rdoaccount = (RDOAccount)sess.GetRDOObjectFromOutlookObject((Outlook.Account)sitem.Item.Account);

            try
            {
                email = null;
                // accountType must be set before any return; olPop3 stays the result when the
                // switch below falls to its default case.
                accountType = Outlook.OlAccountType.olPop3;

                // The first Outlook account whose DisplayName equals the Redemption account's Name
                // wins, so with two accounts of the same name the earlier one is used.
                foreach (Outlook.Account account in accounts)
                {
                    if (account.DisplayName == rdoaccount.Name)
                    {

                        email = Globals.ThisAddIn.GetSMTPAddress(account);

                        accountType = account.AccountType;
                        // The matched account is released here because break skips the release at
                        // the bottom of the loop.
                        if (account != null && Marshal.IsComObject(account))
                            Marshal.ReleaseComObject(account);
                        break;
                    }

                    if (account != null && Marshal.IsComObject(account))
                        Marshal.ReleaseComObject(account);
                }


                // if the account is not mapi, fall back to redemption
                if (email == null)
                {
                    // Reached when no Outlook account matched or GetSMTPAddress gave null. Each
                    // case reads the subclass for its type: LDAP yields a user name rather than an
                    // SMTP address, and Exchange uses the current user's address.
                    switch (rdoaccount.AccountType)
                    {
                        case rdoAccountType.atPOP3:
                            email = (rdoaccount as RDOPOP3Account).SMTPAddress;
                            accountType = Outlook.OlAccountType.olPop3;
                            break;
                        case rdoAccountType.atIMAP:
                            email = (rdoaccount as RDOIMAPAccount).SMTPAddress;
                            accountType = Outlook.OlAccountType.olImap;
                            break;
                        case rdoAccountType.atHTTP:
                            email = (rdoaccount as RDOHTTPAccount).SMTPAddress;
                            accountType = Outlook.OlAccountType.olHttp;
                            break;
                        case rdoAccountType.atLDAP:
                            email = (rdoaccount as RDOLDAPAccount).UserName;
                            accountType = Outlook.OlAccountType.olOtherAccount;
                            break;
                        case rdoAccountType.atExchange:
                            email = (rdoaccount as RDOExchangeAccount).CurrentUser.SMTPAddress;
                            accountType = Outlook.OlAccountType.olExchange;
                            break;
                        default:
                            
                            
                            // For any other account type the configured user name is returned, and
                            // accountType keeps the olPop3 set above.
                            email = ConfigHandler.UserName;
                            break;
                    }
                }

                return email;
            }
            finally
            {
                // Objects are released roughly in reverse order of acquisition, with app last;
                // sitem and sess are released only when this call created them.
                if (accounts != null && Marshal.IsComObject(accounts))
                    Marshal.ReleaseComObject(accounts);

                if (rdoaccount != null && Marshal.IsComObject(rdoaccount))
                    Marshal.ReleaseComObject(rdoaccount);
                if (disposeSitem && sitem != null && Marshal.IsComObject(sitem))
                    Marshal.ReleaseComObject(sitem);
                if (disposeSitem && sess != null && Marshal.IsComObject(sess))
                    Marshal.ReleaseComObject(sess);
                if (namespace1 != null && Marshal.IsComObject(namespace1))
                    Marshal.ReleaseComObject(namespace1);
                if (app != null && Marshal.IsComObject(app))
                    Marshal.ReleaseComObject(app);
            }
        }

        /// <summary>
        /// Returns the smtp address of the account that received the item and indicates the type of account it received the item from.
        /// </summary>
        public static string GetAccountEmail(Outlook.MailItem mail, RDOMail sitem, out Outlook.OlAccountType accountType)
        {
            // As in the SafeMailItem overload, this is set only when the RDOMail is created here.
            bool disposeSitem = false;

            String email;

            Outlook.Application app = mail.Application;
            Outlook.NameSpace namespace1 = app.Session;
            Outlook.Accounts accounts = namespace1.Accounts;

            if (sitem == null)
            {
                //REDEMPTION
                RDOSession sess = RedemptionLoader.new_RDOSession();

                object nsObj = namespace1.MAPIOBJECT;
                sess.MAPIOBJECT = nsObj;

                // The mail is converted straight to an RDOMail. The session is released at once
                // because only sitem is used from here on.
                sitem = sess.GetRDOObjectFromOutlookObject(mail);
                disposeSitem = true;

                if (nsObj != null && Marshal.IsComObject(nsObj))
                    Marshal.ReleaseComObject(nsObj);

                if (sess != null && Marshal.IsComObject(sess))
                    Marshal.ReleaseComObject(sess);
                //END REDEMPTION
            }

            // RDOMail exposes its account directly, so no Outlook-to-Redemption conversion is
            // needed here.
            RDOAccount rdoaccount = sitem.Account;

            try
            {
                email = null;
                accountType = Outlook.OlAccountType.olPop3;

                // Same name match as the SafeMailItem overload; the first equal DisplayName wins.
                foreach (Outlook.Account account in accounts)
                {
                    if (account.DisplayName == rdoaccount.Name)
                    {
                        email = Globals.ThisAddIn.GetSMTPAddress(account);

                        accountType = account.AccountType;
                        if (account != null && Marshal.IsComObject(account))
                            Marshal.ReleaseComObject(account);
                        break;
                    }

                    if (account != null && Marshal.IsComObject(account))
                        Marshal.ReleaseComObject(account);
                }

                // if the account is not mapi, fall back to redemption
                if (email == null)
                {
                    // Same fallback by account type; unknown types return ConfigHandler.UserName
                    // with accountType left at olPop3.
                    switch (rdoaccount.AccountType)
                    {
                        case rdoAccountType.atPOP3:
                            email = (rdoaccount as RDOPOP3Account).SMTPAddress;
                            accountType = Outlook.OlAccountType.olPop3;
                            break;
                        case rdoAccountType.atIMAP:
                            email = (rdoaccount as RDOIMAPAccount).SMTPAddress;
                            accountType = Outlook.OlAccountType.olImap;
                            break;
                        case rdoAccountType.atHTTP:
                            email = (rdoaccount as RDOHTTPAccount).SMTPAddress;
                            accountType = Outlook.OlAccountType.olHttp;
                            break;
                        case rdoAccountType.atLDAP:
                            email = (rdoaccount as RDOLDAPAccount).UserName;
                            accountType = Outlook.OlAccountType.olOtherAccount;
                            break;
                        case rdoAccountType.atExchange:
                            email = (rdoaccount as RDOExchangeAccount).CurrentUser.SMTPAddress;
                            accountType = Outlook.OlAccountType.olExchange;
                            break;
                        default:
                            email = ConfigHandler.UserName;
                            break;
                    }
                }

                return email;
            }
            finally
            {
                // Only sitem is conditional here; the session was already released where it was
                // created.
                if (accounts != null && Marshal.IsComObject(accounts))
                    Marshal.ReleaseComObject(accounts);

                if (rdoaccount != null && Marshal.IsComObject(rdoaccount))
                    Marshal.ReleaseComObject(rdoaccount);
                if (disposeSitem && sitem != null && Marshal.IsComObject(sitem))
                    Marshal.ReleaseComObject(sitem);
                if (namespace1 != null && Marshal.IsComObject(namespace1))
                    Marshal.ReleaseComObject(namespace1);
                if (app != null && Marshal.IsComObject(app))
                    Marshal.ReleaseComObject(app);
            }
        }


        /// <summary>
        /// Returns the Message-ID with its angle brackets from the item's raw transport headers. It
        /// returns null when the headers are missing, the header name is absent, or no complete
        /// bracketed value follows it.
        /// </summary>
        public string GetMessageIdVSTOWay(Outlook.MailItem mailItem)
        {
            Outlook.PropertyAccessor pa = mailItem.PropertyAccessor;
            try
            {
                 // Mail that has no transport headers makes this call throw; it has no id (below).
                 String result = (string)pa.GetProperty(TransportMessageHeadersSchema);

                 // find beginning of msgid in properties

                 int idx = -1;
                 // The header name is found case-insensitively in a lowered copy, and the index
                 // found there is then used on the original text.
                 String headersResultLower = result.ToLower();
                 if (headersResultLower.Contains("message-id:"))
                     idx = headersResultLower.IndexOf("message-id:");
                 else 
                     return null;

                 // Searching from the header name onward skips any '<' that appears earlier in
                 // other headers.
                 int msgStartIdx = result.IndexOf("<",idx);
                 if (msgStartIdx == -1) 
                     return null;

                 // Without a closing '>' the id is incomplete, so null is returned rather than a
                 // partial value.
                 int msgEndIdx = result.IndexOf(">",msgStartIdx);
                 if (msgEndIdx == -1)
                     return null;


                 // Length is end minus start plus one, so both brackets are kept. For example, a
                 // start of 12 and an end of 21 give 10 characters, such as "<abc@host>".
                 String messageId = result.Substring(msgStartIdx,msgEndIdx-msgStartIdx+1);
                 return messageId;
    
            }
            catch (COMException)
            {
                // A COM failure, such as the missing-headers case noted above, means no id.
                return null;
            }
            finally
            {
                // The PropertyAccessor is released on every path, including the early null
                // returns.
                if (pa != null && Marshal.IsComObject(pa))
                    Marshal.ReleaseComObject(pa);
            }
            

        }




    }
}
