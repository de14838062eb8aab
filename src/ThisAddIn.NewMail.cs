/*
 * Handles the new-mail event for one item. Proxy-test messages go to RecvProxyEmailTest. For
 * accounts where OMActive is true, the method drives a per-message state machine in mailInProcess
 * (AwaitHeader, InHeader, AwaitLabel, InLabel, Done), keyed by the ID from GetDictVal. Unverified
 * messages get a verification pass: it finds the account address, calls VerifyKey under mailQLock,
 * caches the response in verifykeyResponses, writes reputation and country headers, then checks
 * signature and encrypted attachments and rewrites the body after decryption. Verified messages
 * get a labelling pass that turns the rating and country into categories in place of
 * verifying_label. The method re-enters itself to move a message between passes, and it sets or
 * resets the shared mre, mailQMRE, masUp and lastSuccess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolraTor
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// EntryIDCollection is used as a single entry ID: it goes straight to GetItemFromID, and
        /// nested calls pass m.EntryID in its place. The method may call itself several times for
        /// one message. Each nested call reads the state that the outer call has just written to
        /// mailInProcess and picks its branch from that.
        /// </summary>
        private void OnNewMailEx(string EntryIDCollection)
        {
            // _handleNewMailEx is cleared only while the IMAP reload near the end runs. Any event
            // that arrives during that window returns here without touching the item or its state.
            if (!_handleNewMailEx) return;
            Microsoft.Office.Interop.Outlook.NameSpace ns = this.Application.Session;
            Microsoft.Office.Interop.Outlook.MailItem m;
            try
            {
                // The item is looked up in the current session without a store ID. The result is
                // used as a MailItem from here on.
                m = ns.GetItemFromID(EntryIDCollection, System.Reflection.Missing.Value);
            }
            catch (System.ExecutionEngineException)
            {
                // Only ExecutionEngineException is caught, and then the event is dropped with no
                // state recorded. Any other exception from the lookup reaches the caller.
                return;
            }
            // ol is the item's sending account. Later code uses it for OMActive, for
            // GetSMTPAddress when reading the per-user proxy setting, and for AccountType checks
            // that decide how the item is saved.
            Microsoft.Office.Interop.Outlook.Account ol = m.SendUsingAccount;
            string testProxy = FindHeader("x_om_proxy_test", m);
            // The comparison is exact and case-sensitive. A header value of "True" or " true"
            // takes the normal path, and so does a missing header (null).
            if (testProxy != null && testProxy.Equals("true"))
            {
                RecvProxyEmailTest(m);
            }
            else
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = (Microsoft.Office.Interop.Outlook.MAPIFolder)m.Parent;
                string senderSMTPAddress = GetSenderSMTPAddress(m);
                // When OMActive returns false for the account, the method does nothing more with
                // the item.
                if (OMActive(ol))
                {
                    Microsoft.Office.Interop.Outlook.Explorer e = null;
                    Microsoft.Office.Interop.Outlook.TableView tw = null;
                    Microsoft.Office.Interop.Outlook.ViewField vf = null;
                    // This block makes sure the active explorer's current view shows the Keywords
                    // column. All failures are swallowed, so a missing explorer (e is null, so
                    // CurrentView throws) or a view without ViewFields never stops mail
                    // processing.
                    try
                    {
                        e = this.Application.ActiveExplorer();
                        tw = e.CurrentView;
                        try
                        {
                            // The indexer throws when the column is absent. The empty catch turns
                            // that into vf staying null, which triggers the Add below.
                            vf = tw.ViewFields["urn:schemas-microsoft-com:office:office#Keywords"];
                        }
                        catch
                        {
                        }
                        if (vf == null)
                        {
                            vf = tw.ViewFields.Add("urn:schemas-microsoft-com:office:office#Keywords");
                            // The width is twice the length of the sample text: "Untrusted, US"
                            // has 13 characters, so the column is set to 26.
                            vf.ColumnFormat.Width = ("Untrusted, US").Length * 2;
                            // Save keeps the new column in the view definition, and Apply shows it
                            // in the open explorer. Neither runs when the column was already
                            // present.
                            tw.Save();
                            tw.Apply();
                        }
                        if (vf != null && System.Runtime.InteropServices.Marshal.IsComObject(vf)) System.Runtime.InteropServices.Marshal.ReleaseComObject(vf);
                    }
                    catch
                    {
                    }
                    // e and tw are released after the try, so they are freed whether the column
                    // setup succeeded or failed part way.
                    if (e != null && System.Runtime.InteropServices.Marshal.IsComObject(e)) System.Runtime.InteropServices.Marshal.ReleaseComObject(e);
                    if (tw != null && System.Runtime.InteropServices.Marshal.IsComObject(tw)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tw);
                    if (m != null)
                    {
                        EmailWrapper.AddFields(m, new string[] { "Categories" }, false);
                    }
                    Redemption.SafeMailItem smi = Redemption.RedemptionLoader.new_SafeMailItem();
                    smi.Item = m;
                    string senderEmailAddress = null;
                    // The RDO session is given the Outlook session's MAPIOBJECT, so
                    // GetRDOObjectFromOutlookObject can map m to an RDOMail in the same logged-on
                    // profile. rm then supplies the account and the attachment collection used
                    // later.
                    Redemption.RDOSession s = Redemption.RedemptionLoader.new_RDOSession();
                    var mo = ns.MAPIOBJECT;
                    s.MAPIOBJECT = mo;
                    Redemption.RDOMail rm = (Redemption.RDOMail)s.GetRDOObjectFromOutlookObject(m);
                    // smiForID wraps the same item. It is the handle used for named-property IDs,
                    // indexed property writes, sender address, body text and the final non-POP3
                    // save.
                    Redemption.SafeMailItem smiForID = new Redemption.SafeMailItem();
                    smiForID.Item = m;
                    string trackingID = GetMessageID(smiForID);
                    Redemption.RDOAccount acct = rm.Account;
                    Redemption.RDOAttachments attachments = rm.Attachments;
                    Microsoft.Office.Interop.Outlook.Attachments mAttachments = m.Attachments;
                    int attachmentsSafeCount;
                    Microsoft.Office.Interop.Outlook.Accounts accounts = ns.Accounts;

                    OathMail.Client.Config.OathMailServerPublicCredentials omCreds = null;
                    // olAccountType starts as olPop3 and changes only in the account-type switch
                    // below. That switch runs only when no recipient address was found on rm and
                    // an account exists. So the later IMAP-only steps depend on that path, not on
                    // ol.
                    Microsoft.Office.Interop.Outlook.OlAccountType olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olPop3;
                    // BodyFormat uses the numeric body formats that the switches below map to
                    // plain (1), HTML (2) and rich text (3). Any other value falls back to 0 with
                    // the plain Body.
                    int BodyFormat = 0;
                    string newBody = null;
                    string footerMessage = "";
                    Dictionary<int, string> namedProperties = new Dictionary<int, string>();
                    Dictionary<string, string> imapProperties = new Dictionary<string, string>();
                    bool isEncrypted = false;
                    bool decryptSucceeded = true;
                    bool isSigned = false;
                    mailInProcStatus mip;
                    // messageID is the key shared by mailInProcess and verifykeyResponses. It is
                    // what lets a nested call pick up the state written by its caller.
                    string messageID = GetDictVal(ref m, logFile);
                    bool verifiedOnArrival = MailVerified(m, logFile);
                    OathMail.Client.VerifyKeyResponse mailVerifyResponse;

                    // A message already tracked in any state except AwaitHeader takes the
                    // labelling branch. A new message, or one sent back to AwaitHeader after a
                    // failed verification, takes the verification branch in the else.
                    if (mailInProcess.TryGetValue(messageID, out mip) && mip != mailInProcStatus.AwaitHeader)
                    {
                        // A message that no longer needs properties is marked Done, and the method
                        // ends here without labelling.
                        if (!NeedsProperties(m, messageID))
                        {
                            mailInProcess[messageID] = mailInProcStatus.Done;
                            return;
                        }
                        if (MailVerified(m, logFile))
                        {
                            // Only a message waiting for its label is labelled here. InLabel marks
                            // the work in progress, and the catch below sends the message back to
                            // AwaitLabel if labelling throws.
                            if (mailInProcess[messageID] == mailInProcStatus.AwaitLabel)
                            {
                                try
                                {
                                    mailInProcess[messageID] = mailInProcStatus.InLabel;
                                    string messageSenderCountry2d = "";
                                    string rating = "";
                                    // A response cached by the verification pass is preferred.
                                    // Otherwise rating and country come from the X-OM headers that
                                    // a proxy or an earlier pass wrote.
                                    if (verifykeyResponses.TryGetValue(messageID, out mailVerifyResponse))
                                    {
                                        messageSenderCountry2d = mailVerifyResponse.Country;
                                        rating = mailVerifyResponse.SenderRating.ToString();
                                    }
                                    else
                                    {
                                        // Each named-property ID is combined with 30 before use.
                                        // The two IDs are stored only in the IMAP branch below.
                                        int rateID = smiForID.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Reputation");
                                        rateID = rateID | 30;
                                        int countryID = smiForID.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Country");
                                        countryID = countryID | 30;

                                        messageSenderCountry2d = FindHeader("x-om-country", m, messageID);
                                        rating = FindHeader("x-om-reputation", m, messageID);

                                        // Defaults keep the labelling going when headers are
                                        // missing: no reputation header becomes NEUTRAL, and no
                                        // country header becomes "xx".
                                        if (rating == null) rating = OathMail.Client.SenderRatingEnum.NEUTRAL.ToString();
                                        if (messageSenderCountry2d == null) messageSenderCountry2d = "xx";

                                        if (olAccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olImap)
                                        {
                                            imapProperties["Reputation"] = rating;
                                            // Countries longer than two characters are stored as
                                            // "xx". For example, "USA" becomes "xx", "US" stays
                                            // "US", and an empty string stays empty.
                                            imapProperties["Country"] = (!string.IsNullOrWhiteSpace(messageSenderCountry2d) && messageSenderCountry2d.Length > 2 ? "xx" : messageSenderCountry2d);
                                            namedProperties[rateID] = rating;
                                            namedProperties[countryID] = messageSenderCountry2d != null ? messageSenderCountry2d : "xx";
                                        }
                                    }

                                    // An "unknown" rating (any case) removes the verifying label
                                    // and adds nothing. Any other rating puts the country category
                                    // first, then swaps the verifying label for the rating text.
                                    if (rating.ToLower().Equals("unknown"))
                                    {
                                        RemoveCategory(ref m, verifying_label);
                                    }
                                    else
                                    {
                                        AddCategoryFirst(ref m, messageSenderCountry2d, true, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                                        ReplaceCategory(ref m, verifying_label, rating, false, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                                    }
                                    mailInProcess[messageID] = mailInProcStatus.Done;
                                }
                                catch (Exception ex)
                                {
                                    // The labels are applied again on the next pass.
                                    mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                }
                            }
                            else if (mailInProcess[messageID] == mailInProcStatus.Done)
                            {
                                // A Done message that needs properties again is moved to
                                // AwaitLabel and handled once more. The nested call finds
                                // AwaitLabel, passes the MailVerified check, and runs the
                                // labelling block above.
                                if (NeedsProperties(m, messageID))
                                {
                                    mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                    OnNewMailEx(EntryIDCollection);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // From here the message is tracked but MailVerified is false. A Done
                            // message that needs no properties is dropped from tracking and saved.
                            // One that still needs them is moved back to AwaitLabel.
                            if (mailInProcess[messageID] == mailInProcStatus.Done)
                            {
                                if (!NeedsProperties(m, messageID))
                                {
                                    // verified but not a message to process
                                    mailInProcess.Remove(messageID);
                                    m.Save();
                                    return;
                                }
                                else
                                    mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                            }
                            if (mailInProcess[messageID] == mailInProcStatus.AwaitLabel)
                            {
                                // Labelling is possible here only from a cached VerifyKey
                                // response. The state is left as InLabel, and the switch after the
                                // two branches turns it into Done. Without a cached response the
                                // message goes back to AwaitHeader for a new verification.
                                if (verifykeyResponses.TryGetValue(messageID, out mailVerifyResponse))
                                {
                                    mailInProcess[messageID] = mailInProcStatus.InLabel;

                                    // An UNKNOWN rating only removes the verifying label. Any
                                    // other rating adds the country category first and replaces
                                    // the verifying label with the rating name.
                                    if (mailVerifyResponse.SenderRating != OathMail.Client.SenderRatingEnum.UNKNOWN)
                                    {
                                        AddCategoryFirst(ref m, mailVerifyResponse.Country, true, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                                        ReplaceCategory(ref m, verifying_label, mailVerifyResponse.SenderRating.ToString(), false, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                                    }
                                    else
                                        RemoveCategory(ref m, verifying_label);
                                }
                                else
                                    mailInProcess[messageID] = mailInProcStatus.AwaitHeader;
                            }
                            // The nested call finds AwaitHeader and takes the verification branch.
                            // Afterwards this call releases ns, m and ol and returns, so no later
                            // step uses these wrappers.
                            if (mailInProcess[messageID] == mailInProcStatus.AwaitHeader)
                            {
                                OnNewMailEx(m.EntryID);
                                try
                                {
                                    if (ns != null && System.Runtime.InteropServices.Marshal.IsComObject(ns)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                                    if (m != null && System.Runtime.InteropServices.Marshal.IsComObject(m)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m);
                                    if (ol != null && System.Runtime.InteropServices.Marshal.IsComObject(ol)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ol);
                                }
                                catch
                                {
                                }
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Same early exit as in the tracked branch: a message needing no
                        // properties is marked Done, which also adds the entry when it was not
                        // tracked yet.
                        if (!NeedsProperties(m, messageID))
                        {
                            mailInProcess[messageID] = mailInProcStatus.Done;
                            return;
                        }
                        // A message already marked verified but without its label is moved to
                        // AwaitLabel and handed to a nested call. Which nested path it takes
                        // depends on the per-user proxy setting for the sending account.
                        if (MailVerified(m, logFile))
                        {
                            bool needsProperties = NeedsProperties(m, messageID);
                            if (OathMail.Client.Config.ConfigHandler.GetUserProxyAction(GetSMTPAddress(ol)) && needsProperties)
                            {
                                mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                // The nested call sees AwaitLabel and passes MailVerified, so it
                                // runs the labelling block in the tracked branch.
                                OnNewMailEx(EntryIDCollection);
                            }
                            else if (needsProperties)
                            {
                                // The verified header is cleared and AwaitLabel recorded before
                                // re-entering, so the nested call does not come back here: it
                                // labels a message still verified by its transport headers and
                                // sends any other back for verification.
                                SetHeader(verified_key_name, ref m, "", messageID, logFile);
                                mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                OnNewMailEx(EntryIDCollection);
                            }
                            return;
                        }
                        if (NeedsProperties(m, messageID))
                        {
                            // With the per-user proxy setting on, no server call is made from
                            // here. The method writes placeholder headers ("Not Verified", country
                            // "xx", the verified key), marks AwaitLabel and lets a nested call do
                            // the labelling.
                            if (OathMail.Client.Config.ConfigHandler.GetUserProxyAction(GetSMTPAddress(ol)))
                            {
                                // InHeader marks the header writes in progress. If one of them
                                // throws, the empty catch leaves the state at InHeader instead of
                                // AwaitLabel.
                                mailInProcess[messageID] = mailInProcStatus.InHeader;
                                try
                                {
                                    SetHeader("X-OM-Reputation", ref m, "Not Verified", messageID, null);
                                    SetHeader("X-OM-Country", ref m, "xx", messageID, null);
                                    SetHeader("X-OM-verified", ref m, verified_key, messageID, null);
                                    mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                }
                                catch (Exception ex)
                                {
                                }
                                OnNewMailEx(m.EntryID);
                            }
                            else
                            {
                                // The verification pass marks the message InHeader. The Add covers
                                // a message seen for the first time, and the indexer covers one
                                // coming back from AwaitHeader.
                                if (!mailInProcess.TryGetValue(messageID, out mip))
                                    mailInProcess.Add(messageID, mailInProcStatus.InHeader);
                                else
                                    mailInProcess[messageID] = mailInProcStatus.InHeader;

                                try
                                {
                                    String msgID = GetMessageID(m, rm);
                                    String oldMsgID = trackingID;
                                    // When EmailWrapper finds no tracking ID, the value read
                                    // earlier through GetMessageID(smiForID) is kept.
                                    trackingID = EmailWrapper.GetTrackingID(m, smiForID) ?? oldMsgID;

                                    // Every recipient on the SafeMailItem is resolved with false
                                    // as the argument before the address lookups below read
                                    // recipient data.
                                    Redemption.SafeRecipients recipients1 = smiForID.Recipients;
                                    foreach (Redemption.SafeRecipient recipient1 in recipients1)
                                        recipient1.Resolve(false);

                                    // senderEmailAddress is filled in steps. The first step is the
                                    // recipient address from rm. When that is null and an account
                                    // exists, the account-type switch supplies it. Otherwise the
                                    // item's recipient and then its received-by address are tried.
                                    senderEmailAddress = GetRecipientEmailAddress(rm);
                                    if (senderEmailAddress == null)
                                    {
                                        if (acct == null || rm.Account == null)
                                        {
                                            senderEmailAddress = GetRecipientEmailAddress(m);
                                            if (senderEmailAddress == null)
                                                senderEmailAddress = GetReceivedByEmailAddress(m);
                                        }
                                        else
                                        {
                                            // Each account type gives its own address property:
                                            // SMTPAddress for POP3, IMAP and HTTP, UserName for
                                            // LDAP, and the current user's SMTP address for
                                            // Exchange. Only these cases change olAccountType.
                                            // Other types use the configured user name and leave
                                            // olAccountType at olPop3.
                                            switch (rm.Account.AccountType)
                                            {
                                                case Redemption.rdoAccountType.atPOP3:
                                                    senderEmailAddress = (acct as Redemption.RDOPOP3Account).SMTPAddress;
                                                    olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olPop3;
                                                    break;
                                                case Redemption.rdoAccountType.atIMAP:
                                                    senderEmailAddress = (acct as Redemption.RDOIMAPAccount).SMTPAddress;
                                                    olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olImap;
                                                    break;
                                                case Redemption.rdoAccountType.atHTTP:
                                                    senderEmailAddress = (acct as Redemption.RDOHTTPAccount).SMTPAddress;
                                                    olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olHttp;
                                                    break;
                                                case Redemption.rdoAccountType.atLDAP:
                                                    senderEmailAddress = (acct as Redemption.RDOLDAPAccount).UserName;
                                                    olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olOtherAccount;
                                                    break;
                                                case Redemption.rdoAccountType.atExchange:
                                                    senderEmailAddress = (acct as Redemption.RDOExchangeAccount).CurrentUser.SMTPAddress;
                                                    olAccountType = Microsoft.Office.Interop.Outlook.OlAccountType.olExchange;
                                                    break;
                                                default:
                                                    senderEmailAddress = OathMail.Client.Config.ConfigHandler.UserName;
                                                    break;
                                            }
                                        }
                                    }
                                    // IsNullOrWhiteSpace alone covers both tests. Any blank result
                                    // falls back to the SMTP address of the sending account ol.
                                    if (String.IsNullOrEmpty(senderEmailAddress) || String.IsNullOrWhiteSpace(senderEmailAddress))
                                    {
                                        senderEmailAddress = GetSMTPAddress(ol);
                                    }

                                    // A blank or missing auth-key header is sent to the server as
                                    // "notexist" rather than as null or empty.
                                    var keyObj = FindHeader("x-om-authkey", m);
                                    if (string.IsNullOrWhiteSpace(keyObj))
                                        keyObj = "notexist";
                                    var messageTrackingID = FindHeader("x-om-tracking-id", m);
                                    var messageTimeStamp = FindHeader("x-om-timestamp", m);

                                    OathMail.Client.VerifyKeyResponse verifyResp = null;
                                    String modifiedMsgID = null;
                                    try
                                    {
                                        // If FindIP throws, modifiedMsgID stays null and is passed
                                        // to VerifyKey as null.
                                        modifiedMsgID = FindIP(m, messageID, logFile);
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    string sender = "";
                                    // For an Exchange sending account, the sender is the Exchange
                                    // user's primary SMTP address, or the raw SenderEmailAddress
                                    // when there is no Exchange user. If m.Sender is null, the
                                    // call throws and the outer catch sets AwaitHeader. Any other
                                    // account type, or an empty result, falls back to the
                                    // SafeMailItem's sender address.
                                    if (ol.AccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olExchange)
                                    {
                                        Microsoft.Office.Interop.Outlook.ExchangeUser sendingUser = m.Sender.GetExchangeUser();
                                        if (sendingUser == null)
                                        {
                                            sender = m.SenderEmailAddress;
                                        }
                                        else
                                            sender = sendingUser.PrimarySmtpAddress;
                                    }
                                    if (string.IsNullOrEmpty(sender)) sender = smiForID.SenderEmailAddress;

                                    // The lockTaken form of Monitor.Enter lets the finally call
                                    // Exit only when the lock was really acquired. mailQueue.Count
                                    // is read under the same lock. The last argument is true when
                                    // more than one entry is queued.
                                    bool lockTaken = false;
                                    try
                                    {
                                        System.Threading.Monitor.Enter(mailQLock, ref lockTaken);
                                        verifyResp = new OathMail.Client.OMPClient().VerifyKey(
                                            senderEmailAddress,
                                            sender,
                                            keyObj,
                                            messageTrackingID,
                                            messageTimeStamp,
                                            smiForID.Item.Subject,
                                            modifiedMsgID,
                                            mailQueue.Count > 1);
                                    }
                                    finally
                                    {
                                        if(lockTaken) System.Threading.Monitor.Exit(mailQLock);
                                    }
                                    // A failed verification resets both shared events, so anything
                                    // waiting on them blocks. masUp is cleared for every error
                                    // except "format error", compared in any case. ErrorText is
                                    // set to "" first so that ToLower cannot fail on null.
                                    if (verifyResp.Error != OathMail.Client.VerifyKeyResponseError.NoError)
                                    {
                                        mre.Reset();
                                        mailQMRE.Reset();

                                        if (verifyResp.ErrorText == null) verifyResp.ErrorText = "";

                                        if (verifyResp.ErrorText.ToLower() != "format error")
                                            masUp = false;
                                        // The in-progress state goes back to its waiting state,
                                        // InHeader to AwaitHeader and InLabel to AwaitLabel. A
                                        // later event can then try again. The visible verifying
                                        // label becomes awaiting_label, and non-POP3 items are
                                        // saved so the change stays on the item.
                                        if (mailInProcess[messageID] == mailInProcStatus.InHeader)
                                            mailInProcess[messageID] = mailInProcStatus.AwaitHeader;
                                        else if (mailInProcess[messageID] == mailInProcStatus.InLabel)
                                            mailInProcess[messageID] = mailInProcStatus.AwaitLabel;
                                        if (HasCategory(m, verifying_label))
                                        {
                                            ReplaceCategory(ref m, verifying_label, awaiting_label, false, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                                        }

                                        if (ol.AccountType != Microsoft.Office.Interop.Outlook.OlAccountType.olPop3)
                                            m.Save();

                                        if (ol != null && System.Runtime.InteropServices.Marshal.IsComObject(ol)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ol);
                                        if (m != null && System.Runtime.InteropServices.Marshal.IsComObject(m)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m);

                                        return;
                                    }

                                    // message is verifyable
                                    masUp = true;
                                    lastSuccess = System.DateTime.Now;

                                    // omCreds records the server's verdict for this sender. It is
                                    // later passed to HandleUntrusted at the end of the method or
                                    // in the IMAP reload.
                                    omCreds = new OathMail.Client.Config.OathMailServerPublicCredentials
                                    {
                                        Email = smiForID.SenderEmailAddress,
                                        Username = smiForID.SenderEmailAddress,
                                        LastAskTime = System.DateTime.Now,
                                        DontAskAgain = true,
                                        Authenticated = verifyResp.Authenticated,
                                        Trusted = verifyResp.Trusted,
                                        SenderRating = verifyResp.SenderRating,
                                        Country = verifyResp.Country
                                    };

                                    // always set the verified property to some value (stops us from constantly asking the server for verification)
                                    try
                                    {
                                        // The verified stamp is written to the named property
                                        // verified_key_name through smiForID. "NOT-VERIFIED" is
                                        // used when verified_key is null, so the property is never
                                        // written as null.
                                        string valueOfStamp = verified_key;
                                        int idOfStamp = smiForID.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", verified_key_name);
                                        idOfStamp = idOfStamp | 30;
                                        smiForID[idOfStamp] = valueOfStamp != null ? valueOfStamp : "NOT-VERIFIED";
                                        int rateID = smiForID.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Reputation");
                                        rateID = rateID | 30;
                                        int countryID = smiForID.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Country");
                                        countryID = countryID | 30;

                                        // These headers carry the rating and country that a
                                        // labelling pass reads through FindHeader when no cached
                                        // response exists.
                                        SetHeader("X-OM-Reputation", ref m, omCreds.SenderRating.ToString(), messageID, null);
                                        SetHeader("X-OM-Country", ref m, omCreds.Country, messageID, null);

                                        // Only the first response for a messageID is cached. A
                                        // repeat verification of the same message keeps the
                                        // earlier response for labelling.
                                        if (!verifykeyResponses.TryGetValue(messageID, out mailVerifyResponse))
                                            verifykeyResponses.Add(messageID, verifyResp);
                                        // Clearing the auth-key, timestamp and tracking-id headers
                                        // empties the values that were sent to VerifyKey.
                                        Globals.ThisAddIn.SetHeader("x-om-authkey", ref m, "", messageID, logFile);
                                        Globals.ThisAddIn.SetHeader("x-om-timestamp", ref m, "", messageID, logFile);
                                        Globals.ThisAddIn.SetHeader("x-om-tracking-id", ref m, "", messageID, logFile);

                                        // For an IMAP sending account, a "." is added to the
                                        // subject through the SafeMailItem's item. This check uses
                                        // ol.AccountType, not olAccountType.
                                        if (ol.AccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olImap)
                                        {
                                            smiForID.Item.Subject = m.Subject + ".";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    if (omCreds == null)
                                    {
                                        mre.Set();

                                        if (mailInProcess[messageID] == mailInProcStatus.InHeader)
                                            mailInProcess[messageID] = mailInProcStatus.AwaitHeader;
                                        else if (mailInProcess[messageID] == mailInProcStatus.InLabel)
                                            mailInProcess[messageID] = mailInProcStatus.AwaitLabel;

                                        return;
                                    }

                                    // The larger of the two reported body formats wins. For
                                    // example, m reporting plain (1) and the SafeMailItem's item
                                    // reporting HTML (2) gives 2, so HTMLBody is read. The cases
                                    // only re-assign the same value, except that unknown formats
                                    // are forced to 0.
                                    BodyFormat = (int)m.BodyFormat;
                                    if ((int)m.BodyFormat != smiForID.Item.BodyFormat && smiForID.Item.BodyFormat > (int)m.BodyFormat)
                                        BodyFormat = (int)smiForID.Item.BodyFormat;
                                    switch (BodyFormat)
                                    {
                                        case 1:
                                            BodyFormat = 1;
                                            newBody = smiForID.Body;
                                            break;
                                        case 2:
                                            BodyFormat = 2;
                                            newBody = smiForID.HTMLBody;
                                            break;
                                        case 3:
                                            BodyFormat = 3;
                                            newBody = smiForID.RTFBody;
                                            break;
                                        default:
                                            BodyFormat = 0;
                                            newBody = smiForID.Body;
                                            break;
                                    }

                                    // When GetDecryptedProperties returns true, the method ends
                                    // here with the state still InHeader. None of the state
                                    // switches or saves below run.
                                    bool signatureRemoved = EmailWrapper.GetDecryptedProperties(m, smiForID);
                                    if (signatureRemoved)
                                    {
                                        return;
                                    }

                                    byte[] signatureFile = null;
                                    byte[] encryptedFile = null;

                                    // Redemption attachment collections are 1-based, hence i from
                                    // 1 to Count. A match on either the display name or the
                                    // file-name suffix selects the attachment. If several match,
                                    // the last one read wins. Each attachment wrapper is released
                                    // inside the loop.
                                    if (attachments != null)
                                    {
                                        try
                                        {
                                            attachmentsSafeCount = attachments.Count;

                                            if (attachmentsSafeCount > 0)
                                            {
                                                for (int i = 1; i <= attachments.Count; i++)
                                                {
                                                    Redemption.RDOAttachment rda = attachments[i];
                                                    if (rda.DisplayName == "OMP.sig" || rda.DisplayName == "sig.omf" || rda.FileName.EndsWith(".OMP.sig.bpg") || rda.FileName.EndsWith(".sig.omf"))
                                                    {
                                                        // A signature attachment is read only when
                                                        // DoReadSignature is on, and an encrypted one only
                                                        // when DoDecrypt is on. With a setting off, the
                                                        // attachment is recognised but left unused.
                                                        if (OathMail.Client.Config.ConfigHandler.DoReadSignature)
                                                        {
                                                            signatureFile = rda.AsArray as byte[];
                                                        }
                                                    }
                                                    else if (rda.DisplayName == "OMP.enc" || rda.DisplayName == "enc.omf" || rda.FileName.EndsWith(".OMP.enc.bpg") || rda.FileName.EndsWith(".enc.omf"))
                                                    {
                                                        if (OathMail.Client.Config.ConfigHandler.DoDecrypt)
                                                        {
                                                            encryptedFile = rda.AsArray as byte[];
                                                        }
                                                    }
                                                    if (rda != null && System.Runtime.InteropServices.Marshal.IsComObject(rda)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rda);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            NSDK.Log.I.Error(ex);
                                        }
                                    }

                                    // For messages whose account switch set olAccountType to IMAP,
                                    // both attachments are dropped, so no signature check or
                                    // decryption runs for them here.
                                    if (olAccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olImap)
                                    {
                                        signatureFile = null;
                                        encryptedFile = null;
                                    }

                                    string intermediateFile;
                                    // isSigned is set whether or not the signature verifies.
                                    // Signed properties are added only when VerifySignedMessage
                                    // returns true.
                                    if (signatureFile != null)
                                    {
                                        isSigned = true;
                                        OathMail.Client.OMPClient ompc = new OathMail.Client.OMPClient();
                                        bool verifyResult = ompc.VerifySignedMessage(
                                            senderEmailAddress,
                                            smiForID.SenderEmailAddress,
                                            smiForID.Body,
                                            signatureFile,
                                            out intermediateFile
                                        );

                                        if (verifyResult)
                                        {
                                            EmailWrapper.AddSignedProperties(m, rm, senderEmailAddress, intermediateFile, true, true, namedProperties);
                                        }
                                    }
                                    if (encryptedFile != null)
                                    {
                                        // decryptSucceeded stays false until DecryptMessage
                                        // returns a non-null storage object. The footer condition
                                        // later depends on both flags.
                                        isEncrypted = true;
                                        decryptSucceeded = false;
                                        OathMail.Client.OMPClient ompc = new OathMail.Client.OMPClient();
                                        OathMail.Client.EmailStorage es2 = ompc.DecryptMessage(
                                            senderEmailAddress,
                                            senderEmailAddress,
                                            encryptedFile,
                                            out intermediateFile
                                        );
                                        if (es2 != null)
                                        {
                                            decryptSucceeded = true;
                                            try
                                            {
                                                // Removing index 1 until Count is zero clears the
                                                // collection, because the remaining items move down
                                                // after each removal. A failure is logged and the
                                                // decrypted attachments are still added.
                                                while (attachments.Count > 0)
                                                    attachments.Remove(1);
                                            }
                                            catch (Exception ex)
                                            {
                                                NSDK.Log.I.Error(ex);
                                            }
                                            if (es2.Attachments != null && es2.Attachments.Any())
                                            {
                                                foreach (var attachment in es2.Attachments)
                                                {
                                                    // Each decrypted attachment gets its own new random
                                                    // folder under the temp path. Path.GetFileName
                                                    // strips any directories from the display name:
                                                    // "..\\a.txt" becomes "a.txt" inside the folder.
                                                    string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                                    string path = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(attachment.DisplayName)));
                                                    // Names that still resolve outside the folder are
                                                    // skipped. For example, ".." resolves to the temp
                                                    // path itself, and an empty name resolves to the
                                                    // folder itself. Neither starts with the folder plus
                                                    // a separator.
                                                    if (!path.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        continue;
                                                    }
                                                    if (!Directory.Exists(dir))
                                                    {
                                                        Directory.CreateDirectory(dir);
                                                    }
                                                    NSDK.FileUtilities.I.Write2BinaryFile(attachment.Bytes, path);
                                                    // The attachment is added from the temp file, with
                                                    // the original display name as the name shown on the
                                                    // item.
                                                    var attach = mAttachments.Add(path, System.Type.Missing, System.Type.Missing, attachment.DisplayName);
                                                    if (attach != null && System.Runtime.InteropServices.Marshal.IsComObject(attach)) System.Runtime.InteropServices.Marshal.ReleaseComObject(attach);
                                                    // The item holds its own copy of the file once it is added.
                                                    Directory.Delete(dir, true);
                                                }
                                            }
                                            // After a successful decryption the decrypted body and
                                            // format replace the ones read from the item. A failed
                                            // decryption keeps the original body and records the
                                            // failure through AddEncryptedProperties with false.
                                            BodyFormat = es2.Format;
                                            newBody = es2.Body;
                                            EmailWrapper.AddEncryptedProperties(m, smiForID, senderEmailAddress, intermediateFile, true, true, namedProperties);
                                        }
                                        else
                                        {
                                            EmailWrapper.AddEncryptedProperties(m, smiForID, senderEmailAddress, intermediateFile, false, true, namedProperties);
                                        }
                                        // The body is written to both the SafeMailItem and the
                                        // Outlook item, in the format picked above. Each case
                                        // first sets m.BodyFormat so the matching body property is
                                        // the one that counts.
                                        smiForID.Item.BodyFormat = BodyFormat;
                                        switch (BodyFormat)
                                        {
                                            case 1:
                                                if (!string.IsNullOrWhiteSpace(footerMessage))
                                                    newBody += "\r\n" + footerMessage;
                                                smiForID.Body = newBody;
                                                m.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain;
                                                m.Body = newBody;
                                                break;
                                            case 2:
                                                try
                                                {
                                                    if (!string.IsNullOrWhiteSpace(footerMessage))
                                                    {
                                                        int idx = newBody.ToLower().IndexOf("</body>");
                                                        if (idx < 0) idx = newBody.ToLower().IndexOf("</ body");
                                                        if (idx < 0) newBody = newBody + "\r\n" + footerMessage;
                                                        else
                                                        {
                                                            footerMessage = String.Join("", footerMessage.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>").ToArray());
                                                            newBody = newBody.Substring(0, idx) + "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" + footerMessage + "</div>" + newBody.Substring(idx);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex) { NSDK.Log.I.Error(ex); }
                                                smiForID.Item.HTMLBody = newBody;
                                                m.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML;
                                                m.HTMLBody = newBody;
                                                break;
                                            case 3:
                                                smiForID.RTFBody = newBody;
                                                m.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatRichText;
                                                m.RTFBody = newBody;
                                                break;
                                            default:
                                                smiForID.Body = newBody;
                                                m.Body = newBody;
                                                break;
                                        }
                                    }

                                    // Reaching the end of the verification pass moves the message
                                    // to AwaitLabel. Any exception in the pass sends it back to
                                    // AwaitHeader so a later event runs verification again.
                                    mailInProcess[messageID] = mailInProcStatus.AwaitLabel;

                                }
                                catch (Exception ex)
                                {
                                    mailInProcess[messageID] = mailInProcStatus.AwaitHeader;
                                }
                            }
                        }
                    }
                    // This settles whatever in-progress state a branch left. For example, InLabel
                    // set by the cached-response labelling becomes Done, and an unfinished
                    // InHeader becomes AwaitLabel. The waiting states and Done are left as they
                    // are.
                    switch (mailInProcess[messageID])
                    {
                        case mailInProcStatus.InHeader: mailInProcess[messageID] = mailInProcStatus.AwaitLabel; break;
                        case mailInProcStatus.InLabel: mailInProcess[messageID] = mailInProcStatus.Done; break;
                    }
                    // newBody is set only by the body-format switch in the verification pass. So
                    // the IMAP reload below runs only for messages that completed that far.
                    if (newBody != null)
                    {
                        footerMessage = ((isEncrypted && decryptSucceeded) || isSigned) ? EmailWrapper.GetFooterMessage(senderEmailAddress) : "";
                        footerMessage = "";
                        // This uses olAccountType, which is IMAP only when the account switch set
                        // it, together with the proxy setting turned off. Every COM wrapper held
                        // by this call is released and set to null, and the handler flag is
                        // cleared before the item is loaded again.
                        if (olAccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olImap && !OathMail.Client.Config.ConfigHandler.GetUserProxyAction(GetSMTPAddress(ol)))
                        {
                            bool previousHandleNewMailEx = _handleNewMailEx;
                            try
                            {
                                _handleNewMailEx = false;
                                if (attachments != null && System.Runtime.InteropServices.Marshal.IsComObject(attachments)) System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                                if (mAttachments != null && System.Runtime.InteropServices.Marshal.IsComObject(mAttachments)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mAttachments);

                                if (acct != null && System.Runtime.InteropServices.Marshal.IsComObject(acct)) System.Runtime.InteropServices.Marshal.ReleaseComObject(acct);
                                if (accounts != null && System.Runtime.InteropServices.Marshal.IsComObject(accounts)) System.Runtime.InteropServices.Marshal.ReleaseComObject(accounts);
                                if (smiForID != null && System.Runtime.InteropServices.Marshal.IsComObject(smiForID)) System.Runtime.InteropServices.Marshal.ReleaseComObject(smiForID);
                                if (s != null && System.Runtime.InteropServices.Marshal.IsComObject(s)) System.Runtime.InteropServices.Marshal.ReleaseComObject(s);
                                if (ns != null && System.Runtime.InteropServices.Marshal.IsComObject(ns)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                                if (mo != null && System.Runtime.InteropServices.Marshal.IsComObject(mo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mo);
                                attachments = null;
                                mAttachments = null;
                                acct = null;
                                accounts = null;
                                smiForID = null;
                                s = null;
                                ns = null;
                                mo = null;

                                var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                                System.Threading.Thread.Sleep(10);
                                // A new session and a fresh lookup by entry ID give a new copy of
                                // the item after the edits above. The junk folder found for it is
                                // handed to HandleUntrusted.
                                Microsoft.Office.Interop.Outlook.NameSpace ns2 = this.Application.Session;
                                try
                                {
                                    Microsoft.Office.Interop.Outlook.MailItem retrievedItem = ns2.GetItemFromID(EntryIDCollection, System.Reflection.Missing.Value);
                                    Microsoft.Office.Interop.Outlook.MAPIFolder junkFolder = GetMailJunkFolder(retrievedItem, ns2);
                                    try
                                    {
                                        // When HandleUntrusted returns true, the in-progress state
                                        // is settled, waiters are signalled and the method
                                        // returns. The finally blocks still release the reloaded
                                        // item, the junk folder and ns2, and restore the handler
                                        // flag.
                                        if (HandleUntrusted(retrievedItem, omCreds, junkFolder))
                                        {
                                            switch (mailInProcess[messageID])
                                            {
                                                case mailInProcStatus.InHeader: mailInProcess[messageID] = mailInProcStatus.AwaitLabel; break;
                                                case mailInProcStatus.InLabel: mailInProcess[messageID] = mailInProcStatus.Done; break;
                                            }
                                            mre.Set();
                                            return;
                                        }
                                        System.IO.StreamWriter writer = null;
                                        try
                                        {
                                            // A message that HandleUntrusted keeps goes through
                                            // the form-region display with a null writer.
                                            // Afterwards the original m is saved unless the
                                            // sending account is POP3.
                                            MailViewRegion.DoFormRegionShowing(retrievedItem, writer);

                                            var oi = new RibbonXOutlook14AddinCS.OutlookItem(m);

                                            if (ol.AccountType != Microsoft.Office.Interop.Outlook.OlAccountType.olPop3) m.Save();
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                    finally
                                    {
                                        if (retrievedItem != null && System.Runtime.InteropServices.Marshal.IsComObject(retrievedItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(retrievedItem);
                                        if (junkFolder != null && System.Runtime.InteropServices.Marshal.IsComObject(junkFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(junkFolder);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    NSDK.Log.I.Error(ex);
                                }
                                finally
                                {
                                    if (ns2 != null && System.Runtime.InteropServices.Marshal.IsComObject(ns2)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ns2);
                                }
                            }
                            catch (Exception ex)
                            {
                                NSDK.Log.I.Error(ex);
                            }
                            finally
                            {
                                // The flag is restored to its value before this block instead of
                                // being forced to true. A disabled flag stays disabled if an outer
                                // caller had set it that way.
                                _handleNewMailEx = previousHandleNewMailEx;
                            }
                            // Whatever happened in the reload, waiters are signalled, the state is
                            // settled and m is saved once more before the final release and
                            // return.
                            mre.Set();
                            switch (mailInProcess[messageID])
                            {
                                case mailInProcStatus.InHeader: mailInProcess[messageID] = mailInProcStatus.AwaitLabel; break;
                                case mailInProcStatus.InLabel: mailInProcess[messageID] = mailInProcStatus.Done; break;
                            }
                            m.Save();
                            if (ol != null && System.Runtime.InteropServices.Marshal.IsComObject(ol)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ol);
                            if (m != null && System.Runtime.InteropServices.Marshal.IsComObject(m)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m);

                            return;
                        }
                    }

                    try
                    {
                        // POP3 items are saved through the Outlook item. Other accounts save
                        // through the SafeMailItem's underlying item, which is the same item that
                        // the verification pass wrote through.
                        if (ol.AccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olPop3)
                            m.Save();
                        else
                            smiForID.Item.Save();
                        if (ol != null && System.Runtime.InteropServices.Marshal.IsComObject(ol)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ol);

                    }
                    catch (Exception ex)
                    {
                        // If the save fails, the message is put back into an Await state and shown
                        // with the awaiting label. It is then closed and changes are discarded, so
                        // a later event can process it again. The states were already moved on
                        // above: a verified message is AwaitLabel and a labelled one Done.
                        switch (mailInProcess[messageID])
                        {
                            // The states here were already moved on by the switch above, so each
                            // one goes back a step. AwaitLabel becomes AwaitHeader and Done
                            // becomes AwaitLabel.
                            case mailInProcStatus.AwaitLabel: mailInProcess[messageID] = mailInProcStatus.AwaitHeader; break;
                            case mailInProcStatus.Done: mailInProcess[messageID] = mailInProcStatus.AwaitLabel; break;
                        }
                        ReplaceCategory(ref m, verifying_label, awaiting_label, false, Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorBlack);
                        // The save of the awaiting label is best effort. The close with olDiscard
                        // then drops any unsaved changes on the item.
                        try { m.Save(); } catch { }
                        m.Close(Microsoft.Office.Interop.Outlook.OlInspectorClose.olDiscard);
                        if (ol != null && System.Runtime.InteropServices.Marshal.IsComObject(ol)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ol);
                        if (m != null && System.Runtime.InteropServices.Marshal.IsComObject(m)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m);

                        return;
                    }

                    // These releases run only on the non-IMAP path. The IMAP reload released and
                    // nulled the same wrappers itself, then returned.
                    if (attachments != null && System.Runtime.InteropServices.Marshal.IsComObject(attachments)) System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                    if (mAttachments != null && System.Runtime.InteropServices.Marshal.IsComObject(mAttachments)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mAttachments);
                    if (acct != null && System.Runtime.InteropServices.Marshal.IsComObject(acct)) System.Runtime.InteropServices.Marshal.ReleaseComObject(acct);
                    if (accounts != null && System.Runtime.InteropServices.Marshal.IsComObject(accounts)) System.Runtime.InteropServices.Marshal.ReleaseComObject(accounts);
                    if (smiForID != null && System.Runtime.InteropServices.Marshal.IsComObject(smiForID)) System.Runtime.InteropServices.Marshal.ReleaseComObject(smiForID);
                    if (s != null && System.Runtime.InteropServices.Marshal.IsComObject(s)) System.Runtime.InteropServices.Marshal.ReleaseComObject(s);
                    if (ns != null && System.Runtime.InteropServices.Marshal.IsComObject(ns)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ns);
                    if (mo != null && System.Runtime.InteropServices.Marshal.IsComObject(mo)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mo);

                    // This repeats the settle step. States that are already AwaitLabel or Done are
                    // unchanged, so it only matters for an in-progress state left since the first
                    // switch.
                    switch (mailInProcess[messageID])
                    {
                        case mailInProcStatus.InHeader: mailInProcess[messageID] = mailInProcStatus.AwaitLabel; break;
                        case mailInProcStatus.InLabel: mailInProcess[messageID] = mailInProcStatus.Done; break;
                    }
                    mre.Set();
                    // omCreds is set only when the verification pass got a successful response in
                    // this call. Labelling-only calls skip the untrusted check, and here it runs
                    // without a junk folder.
                    if (omCreds != null)
                    {
                        HandleUntrusted(m, omCreds, null);
                    }

                    if (m != null && System.Runtime.InteropServices.Marshal.IsComObject(m)) System.Runtime.InteropServices.Marshal.ReleaseComObject(m);
                }
            }
        }
    }
}
