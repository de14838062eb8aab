using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using OathMail.Client;
using OathMail.Client.Config;
using NSDK;
using RDOSession = Redemption.RDOSession;
using RDOMail = Redemption.RDOMail;
using RedemptionLoader = Redemption.RedemptionLoader;

namespace SolraTor
{
    [PermissionSet(SecurityAction.Demand, Name ="FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        #region Send Stuff
        /// <summary>
        /// Sends invites to non-sydetec users to join sydetec and add you as a contact.
        /// </summary>
        private bool InviteSend(MailItem invite)
        {
            
            string sender = "";

            //determine which account to send the invite from
            if (invite.SendUsingAccount == null)
            {
                Account found = null;

                foreach (Account account in Application.Session.Accounts)

                    if (GetSMTPAddress(account) == sender)

                        found = account;



                // found stays null when no account's SMTP address equals sender as it stands at
                // this point.
                invite.SendUsingAccount = found;

            }


            // This address is used for the rest of the method: the invite service call, the %%n
            // substitution, the error text and the stored invites-remaining count.
            sender = GetSenderSMTPAddress(invite);

            // Returns false before any recipient is processed, so nothing is sent from an account
            // where OMActive is false.
            if (!OMActive(invite.SendUsingAccount))
            {
                System.Windows.Forms.MessageBox.Show("You cannot use the Outlook account "
                        + sender + " to send invites because it does not have Sydetec activated. "
                        + "Please either choose a different account or activate Sydetec for this one.", "Sydetec");
                return false;
            }

            

            Recipients invitees = invite.Recipients;
            // With no recipients the invite is only saved; the loop then runs zero times,
            // remaining stays -1, no count is stored and the method still returns true.
            if (invitees.Count == 0) invite.Save();

            // Once outOfInvites is set, every later recipient goes straight into exceedsInvites
            // without another service call; remaining keeps -1 until a response supplies a count.
            bool outOfInvites = false;
            LinkedList<string> exceedsInvites = new LinkedList<string>();
            string invitetext = "";
            int remaining = -1;



            // Outlook's Recipients collection is 1-based, so r runs from 1 to Count inclusive.
            for (int r = 1; r <= invitees.Count; r++)
            {
                

                string email = "";
                // Exchange recipients are resolved to their primary SMTP address; any other
                // recipient uses its Address as given.
                ExchangeUser user = invitees[r].AddressEntry.GetExchangeUser();
                if (user != null)
                {
                    email = user.PrimarySmtpAddress;
                }else
                    email = invitees[r].Address;


                if(!outOfInvites)
                {
                    // One service request is made per recipient while invites last; the sender and
                    // recipient address identify the invite.
                    GetInviteResponse inviteResponse = new OMPClient().GetInvite(sender, email);
                    // Only the OutOfInvites error is branched on: that recipient is listed and
                    // skipped, and the flag stops requests for all who follow.
                    if (inviteResponse.Error == VerifyKeyResponseError.OutOfInvites)
                    {
                        exceedsInvites.AddLast(email);
                        outOfInvites = true;
                        continue;
                    }                        
                    
                    invitetext = inviteResponse.InviteText;
                    remaining = inviteResponse.Remaining;                    


                    
                    // A separate message is built for each recipient and sent from the same
                    // account as the invite.
                    MailItem toSend = Application.CreateItem(OlItemType.olMailItem);
                    toSend.To = email;
                    toSend.SendUsingAccount = invite.SendUsingAccount;

                    invitetext = invitetext.Replace("%%n", sender);

                    if (!string.IsNullOrEmpty(invite.Body))
                        invitetext = invitetext.Replace("%%m", invite.Body);
                    else
                        invitetext = invitetext.Replace("%%m", "");
                    toSend.Body = invitetext;
                    toSend.Subject = invite.Subject;

                    //add attachments
                    if (invite.Attachments != null)
                    {
                        // Every attachment of the invite is added to each per-recipient message.
                        foreach (Attachment at in invite.Attachments)
                        {
                            toSend.Attachments.Add(at);
                        }

                    }

                    //do NOT encrypt
                    bool cancel = false;
                    // The x-om-invite header is set to "false" before OnItemSend is called
                    // directly, so the send handling sees this message marked as an invite before
                    // it is sent.
                    Globals.ThisAddIn.SetHeader("x-om-invite", ref toSend, "false");
                    OnItemSend(toSend, ref cancel);
                    toSend.Send();                    
                    // A count of zero after this send stops further requests; e.g. with three
                    // recipients and remaining 1 after the first, the second is sent with
                    // remaining 0 and the third lands in exceedsInvites.
                    outOfInvites = remaining == 0;
                    // The per-recipient item's COM wrapper is released each pass rather than left
                    // for garbage collection.
                    if (toSend != null && Marshal.IsComObject(toSend)) Marshal.ReleaseComObject(toSend);
                }
                else
                {
                    exceedsInvites.AddLast(email);
                }
            }

            // Stored once after the loop, using the last count returned; skipped when no request
            // succeeded.
            if (remaining >= 0) ConfigHandler.SetInvitesRemaining(sender, remaining);

            if (exceedsInvites.Count > 0)
            {
                string allEmails = "";
                // Builds one address per line for the message box.
                foreach (string email in exceedsInvites) allEmails += email + '\n';

                System.Windows.Forms.MessageBox.Show("The following recipients could not be invited because you are out of invites:" + "\n\n" + allEmails + "\n\n"
                    + "You have exceeded the maximum number of allowed invites and cannot send any more at this time.  Please try again later, and thanks for telling so many people about us!", "Sydetec");                
                
            }

            // True means the invite was processed, even when some recipients were listed as out of
            // invites.
            return true;
        }


        #endregion

        private void OnNewIMAPMail()
        {
        }


        #region Outlook Security
        /// <summary>
        /// Returns true only when the sender is rated untrusted, the configured action is
        /// Move2Spam and the move does not throw; other ratings and actions return false.
        /// </summary>
        public static bool HandleUntrusted(MailItem mail, OathMailServerPublicCredentials publicCredentials, MAPIFolder spamMAPIFolder = null)
        {
            
            // Only the Untrusted rating has a case; every other rating falls through to return
            // false.
            switch (publicCredentials.SenderRating)
            {
                case SenderRatingEnum.Untrusted:
                    try
                    {
                        // Any action other than Move2Spam leaves the switch and ends in return
                        // false.
                        switch (ConfigHandler.UntrustedAction)
                        {
                            case AuthenticateSenderEnum.Move2Spam:

                                NameSpace space = Globals.ThisAddIn.Application.GetNamespace("MAPI");
                                bool spamFolderSet = false;
                                if (spamMAPIFolder == null)
                                {
                                    
                                    // A folder looked up here is released in the finally block; a
                                    // folder passed in by the caller is left for the caller to
                                    // release. The lookup throws while there is no such folder:
                                    // the move makes it.
                                    try
                                    {
                                        spamMAPIFolder = Globals.ThisAddIn.Application.Session.Folders["Untrusted"];
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // The flag is set even when the lookup threw, so only a folder
                                    // found here, never one passed in, is released below.
                                    spamFolderSet = true;

                                }
                                try
                                {
                                    Globals.ThisAddIn.moveToUntrustedFolder(mail);
                                    // The finally block still runs before this value is returned,
                                    // so the releases happen on success as well.
                                    return true;
                                }
                                finally
                                {
                                    if (spamFolderSet && spamMAPIFolder != null && Marshal.IsComObject(spamMAPIFolder))
                                        Marshal.ReleaseComObject(spamMAPIFolder);
                                    if (space != null && Marshal.IsComObject(space)) Marshal.ReleaseComObject(space);
                                }

                        }

                    }

                    catch (Exception ex) { Log.I.Error(ex); }
                    // An exception from the move or the lookup is logged and the method returns
                    // false.
                    break;
            }

            return false;
        }

        /// <summary>
        /// Finds the Junk folder of the Outlook account whose display name equals the mail's
        /// Redemption account name; returns null when none matches, and the caller owns any folder
        /// returned.
        /// </summary>
        public static MAPIFolder GetMailJunkFolder(MailItem mail, NameSpace appsession)
        {

            // A Redemption session attached to Outlook's own MAPI session lets the Outlook mail be
            // opened as an RDOMail on the same store.
            var Rsession = RedemptionLoader.new_RDOSession();
            var session = appsession.MAPIOBJECT;
            Rsession.MAPIOBJECT = session;
            RDOMail rmail = (RDOMail)Rsession.GetRDOObjectFromOutlookObject(mail);
            var outlookAccounts = appsession.Accounts;
            var rAccount = rmail.Account;
            try
            {
                MAPIFolder junk = null;
                // Each account is released in its own finally, the matching one included, whether
                // or not its store was read.
                foreach (Account outlookAccount in outlookAccounts)
                {
                    try
                    {
                        if (outlookAccount.DisplayName == rAccount.Name)
                        {

                            Store store = outlookAccount.DeliveryStore;
                            try
                            {                              
                                // The folder is a separate COM object, so it stays usable after
                                // its store is released below.
                                junk = store.GetDefaultFolder(OlDefaultFolders.olFolderJunk);

                            }
                            finally
                            {
                                if (store != null && Marshal.IsComObject(store)) Marshal.ReleaseComObject(store);
                            }


                            // Stops at the first account whose display name matches.
                            break;
                        }

                    }
                    finally
                    {
                        if (outlookAccount != null && Marshal.IsComObject(outlookAccount)) Marshal.ReleaseComObject(outlookAccount);
                    }
                }
                return junk;
            }
            finally
            {
                // Every COM object made in this method is released here on both the return and
                // exception paths; only the returned folder is left alive.
                if (rAccount != null && Marshal.IsComObject(rAccount)) Marshal.ReleaseComObject(rAccount);
                if (outlookAccounts != null && Marshal.IsComObject(outlookAccounts)) Marshal.ReleaseComObject(outlookAccounts);
                if (rmail != null && Marshal.IsComObject(rmail)) Marshal.ReleaseComObject(rmail);
                if (session != null && Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
                if (Rsession != null && Marshal.IsComObject(Rsession)) Marshal.ReleaseComObject(Rsession);
            }
        }


        /// <summary>
        /// Returns a two-element array of access token then access secret for the address, or null
        /// when the user opts out, cancels or signs in with a different address.
        /// </summary>
        public static string[] GetPassword(string email)
        {

            string key = null;
            // Each pass through the body returns, so the setup dialog is shown at most once per
            // call, and only while no token is stored.
            while ((key = ConfigHandler.GetAccessToken(email)) == null)
            {
                //show the account setup
                var credentials = ConfigHandler.GetCredentials(email);
                // A stored DontAskAgain choice suppresses the dialog and yields null.
                if (credentials != null && credentials.DontAskAgain) return null;

                var accountSetup = new AccountSetup() { UserName = email };
                var res = accountSetup.ShowDialog();
                // On cancel the dialog's values, including its don't-ask-again choice, are still
                // saved before null is returned.
                if (res == DialogResult.Cancel)
                {
                    ConfigHandler.SetCredentials(email, new AccountCredentials()
                    {
                        Email = accountSetup.UserName,
                        Username = accountSetup.UserName,
                        AccessToken = accountSetup.AccessToken,
                        AccessSecret = accountSetup.AccessSecret,
                        DontAskAgain = accountSetup.DontAksAgain
                    });
                    return null; //user is cancelling so we return null and cease the application

                }

                ConfigHandler.SetCredentials(email, new AccountCredentials()
                {
                    Email = accountSetup.UserName,
                    Username = accountSetup.UserName,
                    AccessToken = accountSetup.AccessToken,
                    AccessSecret = accountSetup.AccessSecret,
                    DontAskAgain = accountSetup.DontAksAgain
                });

                if (accountSetup.UserName.ToLower() != email.ToLower())
                    return null;//user is using a different email address than the one selected 
                                //in Outlook.  We don't support this


                string[] _result = { ConfigHandler.GetAccessToken(email), ConfigHandler.GetAccessSecret(email) };
                return _result;
            }
            // Reached only when a token was already stored; the secret is read from the same
            // configuration.
            string[] result = { key, ConfigHandler.GetAccessSecret(email) };
            return result;
        }
        #endregion

        #region Security
        /// <summary>
        /// Restores the readable contents and attachments of an encrypted mail once it is added to Sent Items.
        /// </summary>
        private void SentItemsMAPIItemAdd(object addedItem)
        {
            // Items other than mail added to Sent Items are ignored.
            if (addedItem is Microsoft.Office.Interop.Outlook.MailItem)
            {
                var mail = (MailItem)addedItem;
                try
                {


                        // The restore runs only for mail sent from an account where OMActive is
                        // true.
                        if (OMActive(mail.SendUsingAccount))
                        {

                        // The Redemption session reuses Outlook's MAPI session so rmail refers to
                        // the same stored item as mail.
                        RDOSession session = RedemptionLoader.new_RDOSession();
                        session.MAPIOBJECT = mail.Application.Session.MAPIOBJECT;

                        RDOMail rmail = (RDOMail)session.GetRDOObjectFromOutlookObject(mail);
                        dynamic trackingID = FindHeader("x-om-tracking-id", mail);

                        object fail;
                        fail = trackingID;

                            // A blank header falls back to the EntryID, and a non-null value from
                            // GetTrackingID replaces either.
                            if (string.IsNullOrWhiteSpace(trackingID)) fail = mail.EntryID;
                            //try original tracking ID
                            trackingID = EmailWrapper.GetTrackingID(mail, rmail) ?? fail;

                        
                        string FromSMTP;


                        Account acct = mail.SendUsingAccount;
                        FromSMTP = GetSenderSMTPAddress(mail);

                        for (int r = 1; r <= mail.Recipients.Count; r++)
                        {
                            string email = "";
                            ExchangeUser user = mail.Recipients[r].AddressEntry.GetExchangeUser();
                            if (user != null)
                            {
                                email = user.PrimarySmtpAddress;
                            }
                            else
                                email = mail.Recipients[r].Address;
                        }



                        bool wasEncrypted = false;
                        // Attachments are 1-based; any one named like the encrypted payload marks
                        // the mail as encrypted, and the scan stops there.
                        for (int i = 1; i <= mail.Attachments.Count; i++)
                        {
                            Attachment a = mail.Attachments[i];

                            if ((a.DisplayName == "OMP.enc") || (a.DisplayName == "enc.omf") || a.FileName.EndsWith(".OMP.enc.bpg") || a.FileName.EndsWith(".enc.omf"))
                            {
                                wasEncrypted = true;
                                break;
                            }
                        }

                        bool isBodyEncrypted = false;
                        string storagePath = null;
                        List<string> missing = new List<string>();
                        // Returns whether the stored properties mark the body encrypted and gives
                        // the path of the saved plain contents, if recorded.
                        isBodyEncrypted = EmailWrapper.GetEncryptedProperties(mail, rmail, out storagePath);

                            bool success = false;
                        // All three signs must agree: an encrypted attachment, a body
                        // ConfigHandler recognizes as encrypted, and the property flag.
                        if (wasEncrypted && ConfigHandler.IsBodyEncrypted(mail.Body) && isBodyEncrypted)
                        {

                            if (string.IsNullOrWhiteSpace(storagePath))
                            {
                                // When no path was returned, the named property X-om-enc-path is
                                // looked up in the internet-headers property set.
                                int missingID = rmail.GetIDsFromNames(
                                    "{00020386-0000-0000-C000-000000000046}",
                                    "X-om-enc-path");
                                // GetIDsFromNames gives the property ID in the high word; OR-ing
                                // 0x001E sets the low word to the MAPI PT_STRING8 type so the
                                // indexer reads a string.
                                int dispID = missingID | 0x001E;
                                storagePath = rmail[dispID] as string;
                                // The stored value is a name under the temp folder; a blank one
                                // leaves storagePath null and skips the restore.
                                storagePath = string.IsNullOrWhiteSpace(storagePath) ? null : Path.Combine(Path.GetTempPath(), storagePath);
                            }



                            // A missing file or a null result from EmailStorage.Read leaves the
                            // sent mail as it is.
                            if (storagePath != null && File.Exists(storagePath))
                            {
                                var storage = EmailStorage.Read(storagePath);
                                if (storage != null)
                                {
                                    success = true;

                                    // Removing index 1 repeatedly empties the collection, since
                                    // the remaining attachments move down after each removal.
                                    if (ConfigHandler.DoRemoveAttachmentsInSent)
                                    {
                                        while (mail.Attachments.Count > 0) mail.Attachments.Remove(1);
                                    }

                                    if (storage.Attachments != null && storage.Attachments.Any())
                                    {
                                        foreach (var attachment in storage.Attachments)
                                        {
                                            // Each attachment gets its own random folder, so files
                                            // keep their display names without clashing when two
                                            // share a name.
                                            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                            string filePath = Path.Combine(tempPath, attachment.DisplayName);

                                            if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);

                                            FileUtilities.I.Write2BinaryFile(attachment.Bytes, filePath);

                                            mail.Attachments.Add(filePath, Type.Missing, Type.Missing, attachment.DisplayName);
                                        }
                                    }


                                    // Called after attachments are restored and before the body is
                                    // rewritten, with the sender's SMTP address.
                                    EmailWrapper.AddDecryptedProperties(mail, rmail, FromSMTP, true);

                                    //restore message text and format
                                    var format = storage.Format;
                                    var body = storage.Body;

                                    string noText = "";

                                    if (!string.IsNullOrWhiteSpace(noText)) rmail.Body = body + "\r\n" + noText;
                                    else rmail.Body = body;

                                    // A null body leaves the format and format-specific bodies
                                    // untouched.
                                    if (body != null)
                                    {
                                        rmail.BodyFormat = format;

                                        // The stored format uses Outlook's OlBodyFormat numbering:
                                        // 1 plain, 2 HTML, 3 rich text, 0 unspecified.
                                        switch (format)
                                        {
                                            case 1: //PLAIN
                                                if (!string.IsNullOrWhiteSpace(noText)) body += "\r\n" + noText;
                                                rmail.Body = body;
                                                mail.BodyFormat = OlBodyFormat.olFormatPlain;
                                                mail.Body = body;
                                                break;

                                            case 2: //HTML

                                                if (!string.IsNullOrWhiteSpace(noText))
                                                {                                                                                                      
                                                    // The extra block goes just before the closing body
                                                    // tag, found case-insensitively; e.g. in
                                                    // "<html><body>Hi</body></html>" bodyEnd is 14, so
                                                    // the block follows "Hi".
                                                    var bodyEnd = body.ToLower().IndexOf("</body>");
                                                    if (bodyEnd < 0) bodyEnd = body.ToLower().IndexOf("</ body");
                                                    if (bodyEnd < 0) body += "\r\n" + noText;
                                                    else
                                                    {
                                                        // Each line of noText, split on CRLF or LF, becomes
                                                        // its own div, so "a\r\nb" gives two divs.
                                                        noText = string.Join("", noText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>").ToArray());


                                                        body =
                                                            body.Substring(0, bodyEnd) +
                                                            "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" +
                                                            noText +
                                                            "</div>" +
                                                            body.Substring(bodyEnd);
                                                    }
                                                }

                                                rmail.HTMLBody = body;
                                                    mail.BodyFormat = OlBodyFormat.olFormatHTML;
                                                mail.HTMLBody = body;
                                                break;

                                            case 3: //Rich Text
                                                rmail.RTFBody = body;
                                                mail.BodyFormat = OlBodyFormat.olFormatRichText;
                                                // MailItem.RTFBody takes bytes, so the text is
                                                // encoded as ASCII and any non-ASCII character
                                                // becomes '?'.
                                                mail.RTFBody = System.Text.Encoding.ASCII.GetBytes(body);
                                                break;

                                            case 0: //Unspecified
                                            default:
                                                rmail.Body = body;
                                                break;

                                        }

                                    }

                                    // Saves the changes made through Redemption; the Outlook item
                                    // is saved too except for POP3 accounts.
                                    rmail.Save();

                                    if (mail.SendUsingAccount.AccountType != OlAccountType.olPop3) mail.Save();

                                }
                            }



                        }

                    }
                    
                }
                finally
                {
                }
            }
        }



        /// <summary>
        /// Get the email address of the account that this mail is associated with.
        /// </summary>
        /// <returns>The email address of the account.</returns>
        public static string GetAccountEmail(MailItem mail)
        {
            // Attaches a Redemption session to the mail's Outlook session so the three-argument
            // overload can read the account; the account type it reports is discarded.
            var Rsession = RedemptionLoader.new_RDOSession();
            var session = mail.Application.Session.MAPIOBJECT;
            Rsession.MAPIOBJECT = session;
            RDOMail rmail = Rsession.GetRDOObjectFromOutlookObject(mail);
            OlAccountType accountType;

            return GetAccountEmail(mail, rmail, out accountType);
        }



        #endregion
    }
}
