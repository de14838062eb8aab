using System;
using System.Security.Permissions;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Timers;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using OathMail.Client;
using OathMail.Client.Config;
using NSDK;
using Microsoft.Office.Interop.Outlook;

namespace SolraTor
{
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        void Items_ItemAdd(object Item)
        {
            if(Item is Microsoft.Office.Interop.Outlook.MailItem)
            {
                Microsoft.Office.Interop.Outlook.MailItem mail = (Microsoft.Office.Interop.Outlook.MailItem)Item;
                AddToQueue(ref mail);
            }
        }
       
        void ThisAddIn_SyncStart()
        {
        }
        void ThisAddIn_OnError(int Code, string Description)
        {
            mre.Set();
        }

        void RecFolderAdd(Outlook.Folder fold, List<string> exclusions)
        {
            if (fold.DefaultItemType == Outlook.OlItemType.olMailItem && !exclusions.Contains(fold.EntryID) &&
                !fold.FolderPath.Contains(@"[Gmail]\All Mail"))
            {
                gblFolders[fold.EntryID] = true;
            }

            foreach (Outlook.Folder subf in fold.Folders)
                RecFolderAdd(subf, exclusions);
        }

        void FolderSyncEvents(ref Outlook.Folder folder)
        {
            try
            {
            }
            catch(System.Exception)
            {
            }
            foreach(Outlook.Folder f in folder.Folders)
            {
                Outlook.Folder i = f;
                FolderSyncEvents(ref i);
            }
        }

        public Outlook.MailItem MailByMessageIDAndDateRange(string messageId, DateTime start, DateTime end,
            Outlook.Folder folder, StreamWriter thLog = null)
        {
            return MailByMessageIDAndDateRange(messageId, start, end, folder, null, thLog);
        }

        public Outlook.MailItem MailByMessageIDAndDateRange(string messageId, DateTime start, DateTime end,
            Outlook.Folder folder, List<string> excludes, StreamWriter thLog = null)
        {
            if (folder.DefaultItemType != Outlook.OlItemType.olMailItem)
            {
                if(thLog != null)
                    thLog.WriteLine("Wrong kind of folder; type is " + folder.DefaultItemType);
                return null;
            }

            var items = folder.Items;
            // I'd much rather this be binary search, easy access to item at index would make it so
            items.Sort("[ReceivedTime]", true);

            if (excludes == null)
                excludes = new List<string>();

            for (int i=1;i<=items.Count;i++)
            {
                // Reports and meeting requests in the folder are not mail.
                Outlook.MailItem mit = items[i] as Outlook.MailItem;
                if (mit == null)
                    continue;
                var dict_val = GetDictVal(ref mit, null);

                if (thLog != null)
                {
                    thLog.WriteLine("Looking at " + mit.Subject + " " + mit.ReceivedTime + " " + FindHeader("Message-ID", mit, dict_val));
                }

                //this one compares against x-OM-olrecvd date instead.  That's the time Outlook "received" it locally, it is always pegged to the time
                // Outlook downloads it, separate from mail server (though we value the latter for comparison unless its missing)
                string olrecvd_header = FindHeader("x-om-olrecvd", mit, dict_val, thLog) as string;
                DateTime rec_olrec;
                bool hasRecolD = DateTime.TryParse(olrecvd_header, out rec_olrec);

                if (thLog != null)
                {
                    thLog.WriteLine("Got " + rec_olrec.ToString() + " for header date");
                }

                if (((mit.ReceivedTime <= end && mit.ReceivedTime >= start) ||
                    (hasRecolD && rec_olrec <= end && rec_olrec >= start)) && !excludes.Contains(mit.EntryID))
                {
                    if (thLog != null)
                        thLog.WriteLine("Comparing Message IDs");
                    string header_msg_id = FindHeader("Message-ID", mit, null) as string;
                    if (header_msg_id.Equals(messageId))
                    {
                        if (thLog != null)
                            thLog.WriteLine("Returning...");
                        return mit;
                    }
                }
                else if(mit.ReceivedTime < start)
                {
                    return null;
                }
                else if (thLog != null)
                {
                    thLog.WriteLine("Dates are off by " + (end - mit.ReceivedTime));
                }
            }
            return null;
        }

        Outlook.Folder findFolder(string path, Outlook.Folder root)
        {
            string[] folders = path.TrimStart('\\').Split('\\');
            var top = root.Folders;
            Outlook.MAPIFolder cur = null;

            for (int i = 1; i < folders.Length; i++)
            {
                string current = folders[i];
                try
                {
                    cur = top[current];
                }
                catch(System.Exception) //No folder with that name, exit out.
                {
                    return null;
                }
                top = cur.Folders;
            }
            return (Outlook.Folder)cur;
        }

        void sync_SyncEnd()
        {
            oldCheckerBlockerMRE.Set();
            mre.Set();
        }
        void FireSyncEvents()
        {
        }
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                VerifyLauncher(sender);
            }
            catch (System.Exception)
            {
            } //Errors are ok, either resend a verification or not
        }

        public void RecvProxyEmailTest(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (!ConfigHandler.GetUserProxyAction(GetSenderSMTPAddress(mail)))
            {
                //User doesn't want to read proxy messages, delete
                mail.Delete();
            }
            else
            {
                RDOSession sess = RedemptionLoader.new_RDOSession();
                sess.MAPIOBJECT = Application.Session.MAPIOBJECT;
                var thatMail = (RDOMail)sess.GetRDOObjectFromOutlookObject(mail);
                RDOAccount acct = thatMail.Account;
                string incomingServer = null, outgoingServer = null;
                switch (mail.SendUsingAccount?.AccountType)
                {
                    case OlAccountType.olExchange:
                        incomingServer = ((RDOExchangeAccount)acct).PrimaryStore.ServerName;
                        outgoingServer = incomingServer;
                        break;
                    case OlAccountType.olImap:
                        incomingServer = ((RDOIMAPAccount)acct).IMAP_Server;
                        outgoingServer = ((RDOIMAPAccount)acct).SMTP_Server;
                        break;
                    case OlAccountType.olPop3:
                        incomingServer = ((RDOPOP3Account)acct).POP3_Server;
                        outgoingServer = ((RDOPOP3Account)acct).SMTP_Server;
                        break;
                }
                int isproxy;
                if(MailVerified(mail, null))
                {
                    isproxy = 1;
                }
                else
                {
                    var result = MessageBox.Show("Your mail server does not appear to be using Sydetec software.  Would you like to set your Sydetec plugin to use a proxy anyway?\n\nYour service provider may not have configured your mail server correctly, or you may have entered the incorrect server in your account settings.  In some cases, Microsoft Exchange servers do not immediately report that they have been correctly configured for Sydetec.  If you are using Exchange, click Yes; otherwise, click No and contact your email service provider or verify your account settings.", "Sydetec", MessageBoxButtons.YesNo);
                    if(result == DialogResult.Yes)
                        isproxy = 1;
                    else
                        isproxy = 0;
                }

                if (incomingServer != null)
                {
                    Registry.I.Write(ConfigHandler.WritableHKCU,
                        ConfigHandler.RegPath + @"\Servers\" + incomingServer, "IsProxy", isproxy.ToString());
                }
                if (outgoingServer != null && !outgoingServer.Equals(incomingServer))
                {
                    Registry.I.Write(ConfigHandler.WritableHKCU,
                        ConfigHandler.RegPath + @"\Servers\" + outgoingServer, "IsProxy", isproxy.ToString());
                }

                Registry.I.Write(ConfigHandler.WritableHKCU,
                    ConfigHandler.RegPath + @"\" + GetSenderSMTPAddress(mail), "ProxyActionDefault",
                    isproxy.ToString());

                if(sess != null && System.Runtime.InteropServices.Marshal.IsComObject(sess))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sess);
                if (acct != null && System.Runtime.InteropServices.Marshal.IsComObject(acct))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(acct);
                if(thatMail != null && System.Runtime.InteropServices.Marshal.IsComObject(thatMail))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(thatMail);
                try
                {
                    mail.Delete();
                }
                catch (System.Exception)
                {
                    //Can't delete, it's either permanently deleted already (in which case we are fine), or the redemption reference is causing an issue
                }
            }
        }

        public void SetServerProxy(string servername)
        {
            var user = Registry.I.Read(ConfigHandler.WritableHKCU, ConfigHandler.RegPath, @"\Servers\" + servername, "");
        }

        public string GetIncomingServer(RDOAccount racct)
        {
            switch (racct.AccountType)
            {
                case rdoAccountType.atIMAP:
                    return ((RDOIMAPAccount) racct).IMAP_Server;
                case rdoAccountType.atPOP3:
                    return ((RDOPOP3Account) racct).POP3_Server;
                case rdoAccountType.atExchange:
                    return ((RDOExchangeAccount) racct).PrimaryStore.ServerName;
                default:
                    return null;
            }
        }

        public string GetOutgoingServer(RDOAccount racct)
        {
            switch (racct.AccountType)
            {
                case rdoAccountType.atIMAP:
                    return ((RDOIMAPAccount) racct).SMTP_Server;
                case rdoAccountType.atPOP3:
                    return ((RDOPOP3Account) racct).SMTP_Server;
                case rdoAccountType.atExchange:
                    return ((RDOExchangeAccount) racct).PrimaryStore.ServerName;
                default:
                    return null;
            }
        }

        public string GetOutgoingServer(string email)
        {
            string sendingServer = null;
            RDOSession sess = RedemptionLoader.new_RDOSession();
            sess.MAPIOBJECT = Application.Session.MAPIOBJECT;
            foreach (RDOAccount racct in sess.Accounts)
            {
                if (email.Equals(racct.Name) && racct != null && racct.AccountType != rdoAccountType.atMAPI)
                {
                    sendingServer = GetOutgoingServer(racct);
                    if(racct != null && System.Runtime.InteropServices.Marshal.IsComObject(racct))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(racct);
                    if (sendingServer != null)
                    {
                        if(sess != null && System.Runtime.InteropServices.Marshal.IsComObject(sess))
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(sess);
                        return sendingServer;
                    }
                }
            }
            if(sess != null && System.Runtime.InteropServices.Marshal.IsComObject(sess))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(sess);
            return null;
        }

        public static bool NeedsProperties(Microsoft.Office.Interop.Outlook.MailItem mail, string dictval)
        {
            string cats = mail.Categories;
            string state = Globals.ThisAddIn.FindHeader("X-OM-Reputation", mail, dictval);
            if (state == null)
            {
                var val = Globals.ThisAddIn.GetDictVal(ref mail);
                VerifyKeyResponse vkr;
                if (verifykeyResponses.TryGetValue(val, out vkr))
                    state = vkr.ToString();
                else state = "";
            }
            //Untrusted messages get about the same status... don't resend those or else when user
            // moves them back to inbox they'll come right back.
            bool user_trusted = HasCategory(mail, "Trusted") || HasCategory(mail, "Untrusted");
            bool unsetStateEmpty =
                (string.IsNullOrEmpty(mail.Categories) || string.IsNullOrWhiteSpace(mail.Categories)) &&
                state.ToLower() == "unknown";
            bool verifying = HasCategory(mail, verifying_label) || HasCategory(mail, awaiting_label);
            bool nonMail_candidate = (user_trusted || unsetStateEmpty) ? verifying : true;

            return nonMail_candidate;
        }

        private void button_Click(Office.CommandBarButton ctrl, ref bool cancel)
        {
            try
            {
                var act = Application.ActiveExplorer();
                Outlook.TableView curView = act.CurrentView as Outlook.TableView;
                string toClip = curView.XML;
                if (!string.IsNullOrEmpty(toClip))
                    Clipboard.SetText(toClip);
            }
            catch (System.Exception exception)
            {
                SafeLog.I.Error(exception);
            }
        }

        private void buttonOne_Click(Office.CommandBarButton ctrl, ref bool cancel)
        {
            MessageBox.Show("You clicked: " + ctrl.Caption, "Custom Menu", MessageBoxButtons.OK);
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new RibbonOM();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
        
        #endregion

        public string GetRecipientEmailAddress(RDOMail rdo)
        {
            string recip = rdo.ReceivedByEntryID;
            Outlook.AddressEntry entry = Application.Session.GetAddressEntryFromID(recip);
            string address = null;
            if (entry != null)
            {
                var exchangeUser = entry.GetExchangeUser();
                if (exchangeUser != null)
                    address = exchangeUser.PrimarySmtpAddress;
                else
                    address = entry.Address;
                if (System.Runtime.InteropServices.Marshal.IsComObject(entry))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(entry);
            }
            return address;
        }

		/// <summary>
		/// This version is the VBA compatible one with no safemode dependencies
		/// </summary>
		public string GetReceivedByEmailAddress(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            string recip = mail.ReceivedByEntryID;
            Outlook.AddressEntry entry = Application.Session.GetAddressEntryFromID(recip);
            string address = null;
            if (entry != null)
            {
                var exchangeUser = entry.GetExchangeUser();
                if (exchangeUser != null)
                    address = exchangeUser.PrimarySmtpAddress;
                else
                    address = entry.Address;
                if (System.Runtime.InteropServices.Marshal.IsComObject(entry))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(entry);
            }
            return address;
        }

        public string GetRecipientEmailAddress(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            Redemption.SafeMailItem smail = new SafeMailItem();
            smail.Item = mail;
            return GetRecipientEmailAddress(smail);
		}

        public string GetRecipientEmailAddress(SafeMailItem sitem)
        {
            Redemption.SafeRecipients recips = sitem.Recipients;
            string receivedName = sitem.ReceivedByName;
            foreach (Redemption.SafeRecipient rec in recips) {
                if (receivedName == rec.Name && ConfigHandler.GetActive(rec.AddressEntry.SMTPAddress))
                {
                    //Actual address we have the access keys for
                    return rec.AddressEntry.SMTPAddress;
                }
            }
            return null;
        }
        public string GetSenderSMTPAddress(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            string address = "";
            if (mail.SendUsingAccount == null)
            {
                //Might not need the switch on account type, it might actually be different from address entry user type.
                var ae = Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry;
                var exchangeUser = ae.GetExchangeUser();
                if (exchangeUser == null)
                    address = Globals.ThisAddIn.Application.Session.CurrentUser.Address;
                else
                    address = exchangeUser.PrimarySmtpAddress;
            }
            else
            {
                Outlook.AddressEntry ae = mail.Sender == null ? (mail.SendUsingAccount == null ? Application.Session.CurrentUser.AddressEntry : mail.SendUsingAccount.CurrentUser.AddressEntry)
                    : mail.Sender;
                Outlook.ExchangeUser eu = ae.GetExchangeUser();
                if (eu == null)
                    address = mail.SendUsingAccount.SmtpAddress;
                else
                    address = eu.PrimarySmtpAddress;
            }
            return address;
        }

        /// <summary>
        /// If account is null, gets smtp address of session current logged in user
        /// </summary>
        /// <param name="acct"></param>
        /// <returns></returns>
        public string GetSMTPAddress(Outlook.Account acct)
        {
            try
            {
                //There's some bug with this; ExchangeUser retrieved is hung and we get COM errors accessing UID
                // try and attempt to get around this slightly.
                //This bug was causing us to skip AddToQueue as UniqueID was causing problems
                string address = "";
                if (acct == null)
                {
                    //Might not need the switch on account type, it might actually be different from address entry user type.
                    var ae = Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry;
                    var exchangeUser = ae.GetExchangeUser();
                    if (exchangeUser == null)
                        address = Globals.ThisAddIn.Application.Session.CurrentUser.Address;
                    else
                        address = exchangeUser.PrimarySmtpAddress;
                }
                else
                {
                    Outlook.ExchangeUser eu = acct.CurrentUser.AddressEntry.GetExchangeUser();
                    if (eu == null)
                        address = acct.SmtpAddress;
                    else
                        address = eu.PrimarySmtpAddress;
                }

                return address;
            }
            catch (System.ExecutionEngineException) //This can happen if we are screwing around with mail objects async enough
            {
                Thread.Sleep(100);
                return GetSMTPAddress(acct);
            }
        }

        private string GetActualSenderSMTPAddress(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            const string PR_SMTP_ADDRESS =
                "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

            if (mail == null)
            {
                throw new System.ArgumentNullException();
            }

            // If the sender is on an Exchange server, and has the same 
            // Exchange server version as the current user ... 
            if (mail.SenderEmailType == "EX")
            {
                // Then examine the mail sender's account
                Outlook.AddressEntry sender = mail.Sender;
                if (sender != null)
                {
                    if (sender.AddressEntryUserType ==
                        OlAddressEntryUserType.olExchangeUserAddressEntry
                        || sender.AddressEntryUserType ==
                            OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        // Then it might be an Address Book contact
                        // or a Global Address List (GAL) contact on a same-version Exchange server
                        Outlook.ExchangeUser exchUser = sender.GetExchangeUser();
                        if (exchUser != null)
                        {
                            return exchUser.PrimarySmtpAddress;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // Finally, Return address from PropertyAccessor
                        return sender.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) as string;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return mail.SenderEmailAddress;
            }
        }

        public void moveToUntrustedFolder(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            //Have to move it around, otherwise they wouldn't have a way to see the message.  Keeping it in Inbox would
            // open it up to spoofing.

            // Outlook's folder lookup throws for a name it does not have.
            Outlook.MAPIFolder untrusted = null;
            try
            {
                untrusted = Application.Session.Folders["Untrusted"];
            }
            catch (System.Exception)
            {
            }
            if (untrusted == null)
            {
                //Different accounts have different root folders, cannot assume the root was gotten correctly.  
                untrusted = Application.Session.Folders.Add("Untrusted", Type.Missing);
            }

            mail.Move(untrusted);
        }

        /// <summary>
        /// Gets a unique key for the dictionaries used, a combination of sender address and msg_id
        /// </summary>
        /// <param name="mail"></param>
        /// <returns>A unique combination of original sender and message_id</returns>
        public string GetDictVal(ref Microsoft.Office.Interop.Outlook.MailItem mail, System.IO.StreamWriter logFile = null)
        {
            string id = FindHeader("Message-ID", mail, null, logFile);
            string addr = GetSenderSMTPAddress(mail);
            string ret;
            if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(id))
            {
                Random i = new Random();
                id = OMAuth.GetNewTimestamp().ToString() + i.Next();
                ret = addr + htSplitter + id;
                SetHeader("Message-ID", ref mail, id, ret, logFile);
            }
            else
                ret = addr + htSplitter + id;

            return ret;
        }

        public void StandardFolderAdd(Outlook.Account acct)
        {
            List<string> exclusions = new List<string>();
            exclusions.Add(acct.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID);
            exclusions.Add(acct.Session.GetDefaultFolder(OlDefaultFolders.olFolderOutbox).EntryID);
            exclusions.Add(acct.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).EntryID);
            exclusions.Add(acct.Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts).EntryID);
            exclusions.Add(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID);
            if (acct.AccountType != OlAccountType.olImap) //IMAP adds outbox to top
                exclusions.Add(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderOutbox).EntryID);
            exclusions.Add(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).EntryID);
            exclusions.Add(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDrafts).EntryID);

            try
            {
                exclusions.Add(acct.Session.Folders["Untrusted"].EntryID);
            }
            catch
            {
            } //not a problem if it's not there

            //Case by Case
            Outlook.Folder g = (Outlook.Folder) acct.DeliveryStore.GetRootFolder();
            //Support labels
            Outlook.Folder opf = findFolder(g.FolderPath + @"\[Gmail]\All Mail", g);
            if (opf != null)
                exclusions.Add(opf.EntryID);
            opf = findFolder(g.FolderPath + @"\[Gmail]\Trash", g);
            if (opf != null)
                exclusions.Add(opf.EntryID);
            opf = findFolder(g.FolderPath + @"\[Gmail]\Sent Mail", g);
            if (opf != null)
                exclusions.Add(opf.EntryID);
            opf = findFolder(g.FolderPath + @"\Trash", g);
            if (opf != null)
                exclusions.Add(opf.EntryID);
            opf = findFolder(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).FolderPath, g);
            if (opf != null)
                exclusions.Add(opf.EntryID);
            opf = findFolder(acct.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).FolderPath, g);
            if (opf != null)
                exclusions.Add(opf.EntryID);

            RecFolderAdd((Outlook.Folder)acct.DeliveryStore.GetRootFolder(), exclusions);

            List<string> storedExclusions = new List<string>();
            if (!folderExcludes.TryGetValue(GetSMTPAddress(acct), out storedExclusions))
            {
                folderExcludes.Add(GetSMTPAddress(acct), exclusions);
            }
            else
            {
                storedExclusions.AddRange(exclusions);
                folderExcludes[GetSMTPAddress(acct)] = storedExclusions;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Outlook.Application>(typeof(Outlook.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        private void InitializeCachedData()
        {
            if (this.DataHost == null)
            {
                return;
            }
            if (((Microsoft.Office.Tools.ICachedDataProvider)this.DataHost).IsCacheInitialized)
            {
                ((Microsoft.Office.Tools.ICachedDataProvider)this.DataHost).FillCachedData(this);
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        private void InitializeData()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "10.0.0.0")]
        private void BindToData()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        [System.Diagnostics.DebuggerNonUserCode]
        private void StartCaching(string MemberName)
        {
            ((Microsoft.Office.Tools.ICachedDataProvider)this.DataHost).StartCaching(this, MemberName);
        }
    }
}
