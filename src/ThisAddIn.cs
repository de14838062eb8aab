/*
 * Feeds incoming Outlook mail into a background verification pipeline and handles
 * account-verification mails. OnNewMailExEx only records each new entry ID in mailQPossible, moves
 * threadLowerBound back to the oldest received time seen and signals mailQMRE. AddToQueue labels a
 * mail, registers its folder, and appends it to the time-sorted mailQueue under mailQLock before
 * signalling mailQMRE again. mailQueue, queued, mailQTries, mailInProcess and gblFolders are state
 * shared with the queue worker. OnNewConfirmationEmailEx looks for a verification code header on
 * mail whose account is not active and opens a verifier dialog for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using System.Security.Cryptography;
using OathMail.Client.Config;
using System.Threading;
using System.Runtime.InteropServices;
using Redemption;

namespace SolraTor
{
    public sealed partial class ThisAddIn
    {



        /// <summary>
        /// Does nothing unless OMActive accepts the mail's sending account. A mail is queued at
        /// most once per mailID. It is queued only if it has no processing status yet or waits for
        /// a label or header, NeedsProperties holds, it has a sender address and its folder is in
        /// gblFolders.
        /// </summary>
        public void AddToQueue(ref Outlook.MailItem mail)
        {
            // mailID keys mailInProcess and queued, while mailQueue and mailQTries below are keyed
            // by the Outlook EntryID instead.
            string mailID = GetDictVal(ref mail, logFile);

            mailInProcStatus curproc = mailInProcStatus.Zero;
            var folderObj = ((Outlook.MAPIFolder)mail.Parent);

            Outlook.Account acct = mail.SendUsingAccount;


            Outlook.Store store = null;
            Outlook.MAPIFolder sentFoldParent = null;

            // store and sentFoldParent stay null when the mail has no sending account or the
            // account has no delivery store.
            if (acct != null)
            {

                store = acct.DeliveryStore;
                if (store != null)
                {
                    sentFoldParent = store.GetDefaultFolder(
                      Outlook.OlDefaultFolders.olFolderSentMail);
                }
            }
            if (OMActive(acct))
            {


                // An unknown folder is registered through StandardFolderAdd. The second gblFolders
                // lookup in the condition below then decides whether the mail takes part.
                if (!gblFolders.TryGetValue(folderObj.EntryID, out var doesExist))
                {
                    var exclFolders = new List<string>();
                    // The Contains check runs only once the lookup has succeeded, so an account
                    // without an exclude entry, or a folder made since its entry, registers them.
                    if (!folderExcludes.TryGetValue(GetSMTPAddress(acct), out exclFolders)
                        || !exclFolders.Contains(folderObj.EntryID))
                    {
                        StandardFolderAdd(acct);
                    }
                }
                // For example, a mail with status AwaitHeader in a registered folder is queued
                // again if NeedsProperties still holds. A mail with any other recorded status, or
                // with no sender address, falls to the else branch.
                if ((!mailInProcess.TryGetValue(mailID, out curproc)
                    || curproc == mailInProcStatus.AwaitLabel || curproc == mailInProcStatus.AwaitHeader)
                    && NeedsProperties(mail, mailID)
                    && curproc != mailInProcStatus.Done && mail.SenderEmailAddress != null
                    && gblFolders.TryGetValue(folderObj.EntryID, out doesExist))
                {
                    // The label is set before the mail is queued: the queue worker also wakes on
                    // its own and must not find the mail without it.
                    if (NeedsProperties(mail, mailID))
                    {
                        // Without verifying_label the mail gets the black Awaiting category. With
                        // the label present, an X-OM-Reputation header reading unknown, in any
                        // letter case, takes the label off again.
                        if (!HasCategory(mail, verifying_label))
                        {
                            AddCategory(ref mail, "Awaiting", false, Outlook.OlCategoryColor.olCategoryColorBlack);


                        }
                        else
                        {
                            string reputation = FindHeader("X-OM-Reputation", mail, mailID);
                            // A missing header becomes an empty string so that ToLower cannot
                            // throw.
                            if (reputation == null) reputation = "";
                            if (reputation.ToLower().Equals("unknown"))
                            {
                                RemoveCategory(ref mail, verifying_label);
                            }
                        }
                        // Category changes are saved for every account type except POP3.
                        if (mail.SendUsingAccount.AccountType != Outlook.OlAccountType.olPop3) mail.Save();
                    }
                    // queued guards against a second entry for the same mailID. mailQTries starts
                    // at 0 for a new EntryID and keeps its count if one already exists.
                    lock (mailQLock)
                    {
                        if (!queued.ContainsKey(mailID))
                        {
                            mailQueue.Add(new KeyValuePair<DateTime, string>(
                                    mail.ReceivedTime,
                                    mail.EntryID));
                            queued.Add(mailID, true);
                            if (!mailQTries.TryGetValue(mail.EntryID, out var tries))
                            {
                                mailQTries.Add(mail.EntryID, 0);

                            }
                        }

                    }



                    // Sorting runs on its own thread, so the caller does not wait for mailQLock;
                    // the list ends in ascending ReceivedTime, oldest first. Eleven or more queued
                    // mails reset oldCheckerBlockerMRE and ten or fewer set it. A queue of 11
                    // therefore blocks whatever waits on that event until it drains to 10.
                    // Exceptions in the thread are swallowed.
                    Thread queueThread = new Thread(() =>
                    {
                        try
                        {
                            lock (mailQLock)
                            {
                                mailQueue.Sort(delegate (KeyValuePair<DateTime, string> d1,
                                    KeyValuePair<DateTime, string> d2) { return d1.Key.CompareTo(d2.Key); });

                                if (mailQueue.Count > 10)
                                    oldCheckerBlockerMRE.Reset();
                                else
                                    oldCheckerBlockerMRE.Set();
                            }
                        }
                        catch (Exception)
                        {
                        }

                    });
                    queueThread.Start();
                    // The worker is signalled even though the sort thread may not have run yet.
                    mailQMRE.Set();


                    // The COM references taken above are released here, in the queueing path only.
                    if (folderObj != null && Marshal.IsComObject(folderObj))
                        Marshal.ReleaseComObject(folderObj);
                    if (acct != null && Marshal.IsComObject(acct))
                        Marshal.ReleaseComObject(acct);
                    if (store != null && Marshal.IsComObject(store))
                        Marshal.ReleaseComObject(store);
                    if (sentFoldParent != null && Marshal.IsComObject(sentFoldParent))
                        Marshal.ReleaseComObject(sentFoldParent);




                }
                else
                {
                    // Mails that are not queued still lose verifying_label when their reputation
                    // header reads unknown.
                    string reputation = FindHeader("x-om-reputation", mail, mailID);
                    if (reputation == null) reputation = "";
                    if (reputation.ToLower().Equals("unknown")) RemoveCategory(ref mail, verifying_label);



                }


            }
        }



        /// <summary>
        /// Only collects candidates: each ID is looked up, its ReceivedTime read and the ID
        /// enqueued in mailQPossible. An ID that is not a mail item fails the cast and is skipped
        /// silently without being enqueued.
        /// </summary>
        public void OnNewMailExEx(string EntryIDCollection)
        {
            Outlook.MailItem mail = null;
            string[] entryIDs = EntryIDCollection.Split(new[] { ',' });
            foreach (string entryID in entryIDs)
            {
                try
                {
                    mail =
                        (Outlook.MailItem)((Outlook._NameSpace)this.Application.Session)
                        .GetItemFromID(entryID, System.Reflection.Missing.Value);
                    // threadLowerBound only ever moves earlier, so it ends at the oldest received
                    // time among the mails seen.
                    if (mail.ReceivedTime < threadLowerBound)
                        threadLowerBound = mail.ReceivedTime;
                    mailQPossible.Enqueue(entryID);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // mail is declared outside the loop, so it is cleared once released: a failed
                    // lookup of the next ID must not release the previous item again.
                    if (mail != null && Marshal.IsComObject(mail))
                        Marshal.ReleaseComObject(mail);
                    mail = null;
                }
                // mailQMRE is set once per ID, including IDs whose lookup failed.
                mailQMRE.Set();



            }

        }


        /// <summary>
        /// Shows the account verifier for a mail carrying X-OM-Vercode and an integer
        /// X-OM-VercodeId, but only when OMActive rejects the mail's sending account.
        /// </summary>
        public void OnNewConfirmationEmailEx(string EntryIDCollection)
        {
            // The event hands over every new mail at once, comma-separated; each is looked at alone.
            if (EntryIDCollection.Contains(","))
            {
                foreach (string entryID in EntryIDCollection.Split(','))
                    OnNewConfirmationEmailEx(entryID);
                return;
            }
            RDOMail mail = null;
            RDOSession sess = null;
            SafeMailItem clone = null;
            Outlook.NameSpace outlookSession = Application.Session;
            // The Redemption session is attached to Outlook's own MAPI session through MAPIOBJECT
            // rather than logging on separately.
            System.Object rdoSess = outlookSession.MAPIOBJECT;
            Outlook.MailItem rItem = (Outlook.MailItem)((Outlook._NameSpace)outlookSession).GetItemFromID(EntryIDCollection, System.Reflection.Missing.Value);

            Outlook.Account acc = rItem.SendUsingAccount;
            if (!OMActive(acc))
            {
                string vercode = FindHeader("X-OM-Vercode", rItem, null);
                if (!string.IsNullOrEmpty(vercode))
                {
                    string vcID = FindHeader("X-OM-VercodeId", rItem, null);
                    int vcIDi;
                    // A missing or non-numeric id, such as 12a, skips the dialog and goes straight
                    // to cleanup.
                    if (!string.IsNullOrEmpty(vcID) && int.TryParse(vcID, out vcIDi))
                    {

                        sess =
                            RedemptionLoader.new_RDOSession();


                        sess.MAPIOBJECT = rdoSess;
                        mail = (RDOMail)sess.GetRDOObjectFromOutlookObject(rItem);
                        // SafeMailItem wraps the same Outlook item so that its recipients can be
                        // resolved before the address lookup.
                        clone = new SafeMailItem();
                        clone.Item = rItem;

                        RDOAccount ac = mail.Account;
                        Outlook.OlAccountType accType = Outlook.OlAccountType.olPop3;
                        SafeRecipients recips = clone.Recipients;
                        foreach (SafeRecipient r in recips)
                        {
                            r.Resolve();
                        }

                        // The address for the dialog is searched in order. The RDO mail's
                        // recipient comes first. With no RDO account, the Outlook item's recipient
                        // and then its received-by address follow; otherwise the account's own
                        // address by type is used. GetSMTPAddress of the Outlook account is the
                        // last resort.
                        string CSMTPAddress = GetRecipientEmailAddress(mail);
                        if (CSMTPAddress == null)
                        {

                            if (ac == null || mail.Account == null)
                            {
                                CSMTPAddress = GetRecipientEmailAddress(rItem);
                                if (CSMTPAddress == null)
                                {
                                    CSMTPAddress = GetReceivedByEmailAddress(rItem);
                                }
                            }
                            else
                            {

                                switch (mail.Account.AccountType)
                                {
                                    case rdoAccountType.atPOP3:
                                        CSMTPAddress = (ac as RDOPOP3Account).SMTPAddress;
                                        accType = Outlook.OlAccountType.olPop3;
                                        break;
                                    case rdoAccountType.atIMAP:
                                        CSMTPAddress = (ac as RDOIMAPAccount).SMTPAddress;
                                        accType = Outlook.OlAccountType.olImap;
                                        break;
                                    case rdoAccountType.atHTTP:
                                        CSMTPAddress = (ac as RDOHTTPAccount).SMTPAddress;
                                        accType = Outlook.OlAccountType.olHttp;
                                        break;
                                    case rdoAccountType.atLDAP:
                                        // LDAP accounts supply their UserName instead of an SMTP
                                        // address.
                                        CSMTPAddress = (ac as RDOLDAPAccount).UserName;
                                        accType = Outlook.OlAccountType.olOtherAccount;
                                        break;
                                    case rdoAccountType.atExchange:
                                        CSMTPAddress = (ac as RDOExchangeAccount).CurrentUser.SMTPAddress;
                                        accType = Outlook.OlAccountType.olExchange;
                                        break;
                                    default:
                                        // Account types not listed above fall back to the
                                        // configured user name.
                                        CSMTPAddress = ConfigHandler.UserName;
                                        break;
                                }
                            }
                            if (ac != null && Marshal.IsComObject(ac))
                                Marshal.ReleaseComObject(ac);
                        }


                        // Null, empty and whitespace-only results all count as missing.
                        if (CSMTPAddress == null || string.IsNullOrEmpty(CSMTPAddress) || string.IsNullOrWhiteSpace(CSMTPAddress))
                        {
                            CSMTPAddress = GetSMTPAddress(acc);


                        }
                        MiniOptionsAccountVerifier verifier =
                            new MiniOptionsAccountVerifier(CSMTPAddress, vercode, vcIDi);



                        // ShowDialog is modal, so this event handler and every COM object above
                        // stay held until the user closes the verifier.
                        verifier.ShowDialog();
                    }
                }


            }
            // Cleanup runs on every path, including when no dialog was shown. Each reference is
            // null-checked because the Redemption objects exist only when a verification code was
            // found.
            if (mail != null && Marshal.IsComObject(mail))
                Marshal.ReleaseComObject(mail);
            if (clone != null && Marshal.IsComObject(clone))
                Marshal.ReleaseComObject(clone);
            if (sess != null && Marshal.IsComObject(sess))
                Marshal.ReleaseComObject(sess);
            if (outlookSession != null && Marshal.IsComObject(outlookSession))
                Marshal.ReleaseComObject(outlookSession);
            if (rdoSess != null && System.Runtime.InteropServices.Marshal.IsComObject(rdoSess))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(rdoSess);
            if (rItem != null && Marshal.IsComObject(rItem))
                Marshal.ReleaseComObject(rItem);

        }

    }
}
