/*
 * Supplies the ribbon XML and every ribbon callback for an Outlook add-in. Ribbon_Load keeps the
 * IRibbonUI and one Explorer, and it hooks that Explorer's selection changes so the invite and
 * country controls are re-queried against the new selection. Toggle callbacks read and write
 * ConfigHandler flags. Mail actions work on a single selected or open MailItem and call OMPClient,
 * EmailWrapper and ThisAddIn helpers. The send-encrypted path opens the item through a Redemption
 * RDOSession that shares Outlook's MAPI session, writes named header properties, encrypts,
 * optionally signs, saves and sends. Getters release the COM wrappers they obtained, and a
 * background thread checks the client version once at load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using NSDK;
using OathMail.Client;
using OathMail.Client.Config;
using Redemption;
using Utils;
using Outlook = Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Selection = Microsoft.Office.Interop.Outlook.Selection;


namespace SolraTor
{
    /// <summary>
    /// Office finds the GetCustomUI and callback methods through COM, so the class must be visible
    /// to COM for the ribbon to load or call it.
    /// </summary>
    [ComVisible(true)]
    public class RibbonOM : IRibbonExtensibility
    {
        /// <summary>
        /// Label returned by btnSendInvite_GetLabel only when the single selected mail carries an
        /// "x-om-reputation" value of "Untrusted" and ThisAddIn.NeedsProperties is false for it.
        /// </summary>
        public const string INV_UNT_MAIL_SELECTED = "Invite this sender to Sydetec";
        /// <summary>
        /// Default label, used for no selection, several items, a non-mail item, any other
        /// reputation, or any exception while deciding.
        /// </summary>
        public const string INV_UNT_MAIL_NOT_SELECTED = "Invite someone to Sydetec";

        private string btnMainInvite_currentLabel = "";

        // Declarations

        private IRibbonUI ribbon;
        /// <summary>
        /// Case-insensitive map from two-letter region code to English region name. Ribbon_Load
        /// builds it and btnCountry_Click reads it.
        /// </summary>
        private Dictionary<string, string> cCodes;
        /// <summary>
        /// The Explorer captured in Ribbon_Load. The selection-based getters and the invite and
        /// country actions read its Selection, not whatever explorer is active later. The field
        /// also keeps the event source referenced for as long as the ribbon lives.
        /// </summary>
        private Explorer ribbexp;

        public RibbonOM()
        {
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Office passes a ribbonID, but the same embedded XML is returned for every ID. The result
        /// is null if no manifest resource matches the name.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return GetResourceText(
                "SolraTor.RibbonOM.xml");
        }

        /// <summary>
        /// Runs once when the ribbon loads. Its order matters: the ribbon reference and the
        /// Explorer must be stored before any invalidation or getter can use them.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            // Every later ribbexp-based callback depends on this single explorer chosen at load
            // time.
            ribbexp = Globals.ThisAddIn.Application.ActiveExplorer();
            // Selection changes in this explorer drive the refresh of the invite and country
            // controls through exp_SelectionChange.
            ribbexp.SelectionChange += exp_SelectionChange;
            // OrdinalIgnoreCase lets a header value such as "us" find the entry stored under "US".
            cCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only specific cultures are used, because each one has a region that RegionInfo can
            // build from its name. Several cultures share a region, for example en-US and es-US
            // both give "US", so later writes overwrite earlier ones with the same English name.
            foreach(System.Globalization.CultureInfo culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
            {
                System.Globalization.RegionInfo region = new System.Globalization.RegionInfo(culture.Name);
                cCodes[region.TwoLetterISORegionName] = region.EnglishName;
            }
            // The version check makes network calls, so it runs off the UI thread. IsBackground
            // keeps the thread from holding the process open when Outlook exits.
            new Thread(CheckClientVersion) { IsBackground = true }.Start();
        }

        /// <summary>
        /// InvalidateControl makes Office call these controls' get callbacks again on their next
        /// display. This is how btnMainInvite and btnCountry visibility follows the selection.
        /// </summary>
        private void exp_SelectionChange()
        {
            ribbon.InvalidateControl("btnMainInvite");
            ribbon.InvalidateControl("btnCountry");
        }


        #endregion

        #region Callbacks

        // Create callback methods here. For more information about adding callback methods, visit the Ribbon XML documentation.
        public void NewMail_Click(IRibbonControl control)
        {
            MessageBox.Show("NO!");
        }

        public void VerifyButton_Click(IRibbonControl control, bool pressed)
        {
            MessageBox.Show("Click!");
        }

        public void BlackList_Click(IRibbonControl control)
        {
            // Uses the explorer active at click time. Only Selection[1] is acted on, because
            // Outlook collections are 1-based, and any other selected items are ignored.
            if(Globals.ThisAddIn.Application.ActiveExplorer().Selection.Count > 0)
            {
                object msg = Globals.ThisAddIn.Application.ActiveExplorer().Selection[1];
                if(msg is MailItem)
                {

                    MailItem mail = msg as MailItem;
                    string senderEmail = mail.SenderEmailAddress;
                    // The blacklist entry is recorded for the account address that
                    // ThisAddIn.GetAccountEmail reports for this mail.
                    string yourEmail = ThisAddIn.GetAccountEmail(mail);

                    OathMail.Client.OMPClient Client = new OathMail.Client.OMPClient();

                    // A synchronous server call on the UI thread. Any Error other than NoError
                    // shows the server's ErrorText and returns before the confirmation.
                    BlackListSenderResponse rsp = Client.BlackListSender(yourEmail, senderEmail);
                    if (rsp.Error != VerifyKeyResponseError.NoError)
                    {
                        MessageBox.Show("Sydetec could not blacklist " + senderEmail + ": " + rsp.ErrorText, "Sydetec");
                        return;
                    }
                    // The confirmation is a MessageToGo form given the sender address, an action
                    // text and a five-second Duration.
                    MessageToGo mbox = new MessageToGo() { Email = senderEmail, Action = "Blacklisted...", Duration = TimeSpan.FromSeconds(5) };
                    mbox.Show();
                }
            }
        }

        /// <summary>
        /// Same flow as BlackList_Click, but it calls WhiteListSender and shows the whitelist
        /// texts.
        /// </summary>
        public void WhiteList_Click(IRibbonControl control)
        {
            if(Globals.ThisAddIn.Application.ActiveExplorer().Selection.Count > 0)
            {
                object msg = Globals.ThisAddIn.Application.ActiveExplorer().Selection[1];
                if(msg is MailItem)
                {

                    MailItem mail = msg as MailItem;
                    string senderEmail = mail.SenderEmailAddress;
                    string yourEmail = ThisAddIn.GetAccountEmail(mail);

                    OathMail.Client.OMPClient Client = new OathMail.Client.OMPClient();

                    WhiteListSenderResponse rsp = Client.WhiteListSender(yourEmail, senderEmail);
                    if (rsp.Error != VerifyKeyResponseError.NoError)
                    {
                        MessageBox.Show("Sydetec could not whitelist " + senderEmail + ": " + rsp.ErrorText, "Sydetec");
                        return;
                    }
                    MessageToGo mbox = new MessageToGo() { Email = senderEmail, Action = "Whitelisted...", Duration = TimeSpan.FromSeconds(5) };
                    mbox.Show();
                }
            }
        }

        /// <summary>
        /// The new state is written to ConfigHandler only after the user dismisses the restart
        /// notice.
        /// </summary>
        public void DoLogging_Click(IRibbonControl control, bool pressed)
        {
            MessageBox.Show("you need to restart Outlook for this to take effect.");
            OathMail.Client.Config.ConfigHandler.DoLogging = pressed;
        }

        /// <summary>
        /// Office calls this to draw the toggle, so the button shows whatever
        /// ConfigHandler.DoLogging currently holds.
        /// </summary>
        public bool DoLogging_GetPressed(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.DoLogging;
        }

        /// <summary>
        /// Global setting. DoSendEncrypted_GetEnabled reads the same flag, so the send-encrypted
        /// button's enabled state follows this toggle when Office next queries it.
        /// </summary>
        public void DoEncrypt_Click(IRibbonControl control, bool pressed)
        {
            OathMail.Client.Config.ConfigHandler.DoEncrypt = pressed;
        }

        public bool DoEncrypt_GetPressed(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.DoEncrypt;
        }

        /// <summary>
        /// Signing is a per-message setting stored as the named property "X-om-signon" on the item
        /// open in the inspector, not a global flag. DoSendEncrypted reads it back through
        /// EmailWrapper.IsSignOn.
        /// </summary>
        public void DoSigning_Click(IRibbonControl control, bool pressed)
        {
            try
            {
                Inspector insp = control.Context as Inspector;
                MailItem outlookMail = insp.CurrentItem as MailItem;

                // A non-mail item in the inspector leaves the toggle without effect.
                if(outlookMail == null) return;

                string EntryID = outlookMail.EntryID;
                // An unsaved draft has no EntryID until it is first saved. Saving gives the item a
                // store identity before Redemption opens it.
                outlookMail.Save();

                EntryID = outlookMail.EntryID;

                // Assigning Outlook's MAPIOBJECT makes the new RDOSession reuse Outlook's
                // logged-on MAPI session instead of logging on separately.
                var Session = Redemption.RedemptionLoader.new_RDOSession();
                Session.MAPIOBJECT = outlookMail.Application.Session.MAPIOBJECT;

                RDOMail RDmail = (RDOMail)Session.GetRDOObjectFromOutlookObject(outlookMail);
                int prop_tag_auth = 0;
                // GetIDsFromNames maps the header name to a named-property tag with an empty type
                // word. ORing 0x1E sets the MAPI string type. For a returned 0x80420000 the tag
                // used is 0x8042001E.
                prop_tag_auth = RDmail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-signon");
                prop_tag_auth = prop_tag_auth | 0x1E;

                // Read through Redemption first. If that is blank, EmailWrapper.GetProperty is
                // asked for the same header name.
                string strval = RDmail[prop_tag_auth] as string;
                
                if(string.IsNullOrWhiteSpace(strval))
                    strval = EmailWrapper.GetProperty(outlookMail, "X-om-signon");

                // Pressed always writes "true". Unpressed writes "false" only when a value already
                // existed from either source, so a mail that was never toggled gets no property at
                // all.
                if(pressed || !string.IsNullOrWhiteSpace(strval)) ((IRDOMail)RDmail)[prop_tag_auth] = (pressed ? "true" : "false");
                // The Redemption object is saved before the Outlook item, so the property written
                // through RDO reaches the store first.
                RDmail.Save();
                outlookMail.Save();
            }
            catch(Exception ex)
            {
                // Any failure is logged and the click changes nothing. This includes a context
                // that is not an Inspector, where insp is null.
                SafeLog.I.Error(ex);
            }
        }

        /// <summary>
        /// The toggle's pressed state comes from EmailWrapper.IsSignOn on both views of the open
        /// item. It is false for non-mail items and on any exception.
        /// </summary>
        public bool DoSigning_GetPressed(IRibbonControl control)
        {
            try
            {
                Inspector insp = control.Context as Inspector;
                MailItem outlookMail = insp.CurrentItem as MailItem;

                if(outlookMail == null) return false;

                var Session = Redemption.RedemptionLoader.new_RDOSession();
                Session.MAPIOBJECT = outlookMail.Application.Session.MAPIOBJECT;

                RDOMail RDmail = (RDOMail)Session.GetRDOObjectFromOutlookObject(outlookMail);

                return EmailWrapper.IsSignOn(outlookMail, RDmail);
            }
            catch(Exception ex)
            {
                SafeLog.I.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Global decrypt flag, stored in ConfigHandler and read back by DoDecrypt_GetPressed.
        /// </summary>
        public void DoDecrypt_Click(IRibbonControl control, bool pressed)
        {
            OathMail.Client.Config.ConfigHandler.DoDecrypt = pressed;
        }

        public bool DoDecrypt_GetPressed(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.DoDecrypt;
        }

        public void DoDeliveryReport_Click(IRibbonControl control)
        {
            MessageBox.Show("Delivery Report (not implemented)");
        }

        /// <summary>
        /// Options is shown modeless, so the click returns at once and Outlook stays usable while
        /// it is open.
        /// </summary>
        public void DoOptions_Click(IRibbonControl control)
        {
            Options opts = new Options();
            opts.Show();
        }

        /// <summary>
        /// Whether the Decrypt Now button appears depends only on ConfigHandler.ShowDecryptNow.
        /// </summary>
        public bool DoDecryptNow_GetVisible(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.ShowDecryptNow;
        }

        /// <summary>
        /// Decrypts only the first selected item of the active explorer, and only if it is a
        /// MailItem.
        /// </summary>
        public void DoDecryptNow_Click(IRibbonControl control)
        {
            if(Globals.ThisAddIn.Application.ActiveExplorer().Selection.Count > 0)
            {
                object msg = Globals.ThisAddIn.Application.ActiveExplorer().Selection[1];
                if(msg is MailItem)
                {
                    MailItem mail = msg as MailItem;
                    EmailWrapper.DecryptNow(mail);
                }
            }
        }

        /// <summary>
        /// The send-encrypted button is enabled exactly when the global DoEncrypt flag is set.
        /// </summary>
        public bool DoSendEncrypted_GetEnabled(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.DoEncrypt;
        }

        /// <summary>
        /// All of the work and all user prompts happen inside DoSendEncrypted. A failure has
        /// already been logged or shown there.
        /// </summary>
        public void DoSendEncrypted_Click(IRibbonControl control)
        {
            if (DoSendEncrypted(control))
            {
            }
        }

        /// <summary>
        /// Expects an Inspector context. Any other context makes insp null, and the resulting
        /// exception is logged with false returned.
        /// </summary>
        private bool DoSendEncrypted(IRibbonControl control)
        {
            try
            {
                Inspector insp = control.Context as Inspector;
                MailItem outlookMail = insp.CurrentItem as MailItem;

                return DoSendEncrypted(outlookMail, insp);
            }
            catch(Exception ex)
            {
                Log.I.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// The full send pipeline runs on the mail in this order. It records the body and its
        /// format code, saves the mail, writes the auth-key and tracking properties, and collects
        /// the attachments. It then encrypts, swaps the attachments for enc.omf and the body for a
        /// notice, and signs if asked. Last, it saves both objects and sends. It returns true when
        /// the mail was sent or when mail is null.
        /// </summary>
        private bool DoSendEncrypted(MailItem mail, Inspector inspector, int format = 0, string body = null)
        {
            try
            {
                EmailStorage encryptedStorage = null;
                string mailPath = null;
                if(mail != null)
                {
                    // Without a sending account nothing is changed and false is returned. No
                    // message is shown.
                    if(mail.SendUsingAccount == null)
                    {
                        return false;
                    }

                    var session = Redemption.RedemptionLoader.new_RDOSession();
                    session.MAPIOBJECT = mail.Application.Session.MAPIOBJECT;
                    var RDmail = (RDOMail)session.GetRDOObjectFromOutlookObject(mail);

                    // The format is worked out again only when the caller gave no body. A supplied
                    // body keeps the caller's format code.
                    if(ReferenceEquals(body, null))
                    {
                        format = 0;
                        body = null;
                        // Format codes passed to EncryptMessage are 0 for unspecified, 1 for
                        // plain, 2 for HTML and 3 for RTF.
                        switch(mail.BodyFormat)
                        {
                            case OlBodyFormat.olFormatPlain:
                                format = 1;
                                body = mail.Body;
                                break;
                            case OlBodyFormat.olFormatHTML:
                                format = 2;
                                body = mail.HTMLBody;
                                break;
                            case OlBodyFormat.olFormatRichText:
                                format = 3;
                                // RTFBody is a byte array, and here it is turned into a string
                                // with the ASCII encoding.
                                body = System.Text.Encoding.ASCII.GetString(mail.RTFBody);
                                break;
                            case OlBodyFormat.olFormatUnspecified:
                            default:
                                format = 0;
                                body = mail.Body;
                                break;
                        }
                    }

                    var boogly = true;
                    var entryid = mail.EntryID;
                    // Saving assigns the EntryID that a new draft lacks. The value read again
                    // after the save is the one that exists in the store.
                    mail.Save();

                    entryid = mail.EntryID;
                    // The sender's SMTP address keys the cached auth key and is the identity used
                    // for encryption, signing and the tracking ID.
                    var sender = Globals.ThisAddIn.GetSenderSMTPAddress(mail);

                    var propauth = 0;
                    propauth = RDmail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-authkey");
                    propauth = propauth | 0x1E;

                    var userCredentials = OathMail.Client.Config.ConfigHandler.GetAuthKey(sender);
                    string AuthKey = null;

                    // A new key is fetched when no credentials are cached, the cached key is
                    // blank, or LastAskTime plus AuthKeyExpirationTime is already past. For
                    // example, a key asked 90 minutes ago with a 60-minute expiry is past due and
                    // is fetched again.
                    if(userCredentials == null || string.IsNullOrWhiteSpace(userCredentials.AuthKey) || ((userCredentials.LastAskTime + OathMail.Client.Config.ConfigHandler.AuthKeyExpirationTime) < System.DateTime.Now))
                    {
                        AuthKey = new OMPClient().GetAuthKey(sender);
                        // The fetched key is cached with the current time even when it is null. A
                        // null key fails the blank test next time and is asked for again, and the
                        // header then gets the "NO-AUTH-KEY" text.
                        OathMail.Client.Config.ConfigHandler.SetAuthKey(sender, new OathMail.Client.Config.OathMailServerCredentials() { Email = sender, Username = sender, AuthKey = AuthKey, LastAskTime = System.DateTime.Now, DontAskAgain = true });
                    }
                    else AuthKey = userCredentials.AuthKey;

                    ((IRDOMail)RDmail)[propauth] = AuthKey ?? "NO-AUTH-KEY";

                    
                    // Every send writes a fresh tracking ID from EmailWrapper.NewTrackingID for
                    // this sender.
                    var tracking_id = RDmail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Tracking-ID");
                    tracking_id |= 0x1E;
                    ((IRDOMail)RDmail)[tracking_id] = EmailWrapper.NewTrackingID(sender);


                    string messageId = EmailWrapper.GetMessageID(RDmail);
                    // Only the first recipient is passed to encryption and signing. A mail with no
                    // recipients makes this 1-based index throw, the catch logs it, and the mail
                    // is not sent.
                    var recipient = mail.Recipients[1].Address;

                    var atts = new List<AttachmentStorage>();
                    // The original attachments are read through Redemption as raw byte arrays
                    // before any of them is removed.
                    for(var j = 1; j <= RDmail.Attachments.Count; j++)
                    {
                        var att = RDmail.Attachments[j];
                        atts.Add(new AttachmentStorage() { DisplayName = att.DisplayName, Bytes = att.AsArray as byte[] });

                    }

                    // The plain Body is kept here, before the notice replaces it, because signing
                    // later uses this text.
                    var text = mail.Body;
                    // A null result means encryption failed. Otherwise the out values give the
                    // storage record and the path later written to X-om-enc-path.
                    var content = new OMPClient().EncryptMessage(mail.Subject, sender, recipient, body, format, atts, out encryptedStorage, out mailPath);

                    // On failure, Cancel returns false and leaves the saved but unsent draft. OK
                    // keeps the original body and attachments and continues to the signing step.
                    if(content == null)
                    {
                        if(MessageBox.Show("Encryption of the email failed...Would you like to send email Un-Encrypted?", "", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                        {
                            return false;
                        }
                    }
                    else
                    { 

                        while(mail.Attachments.Count > 0) mail.Attachments.Remove(1);
                        // The original attachments are already removed at this point. An empty but
                        // non-null result therefore sends the original body with no attachments.
                        if(!string.IsNullOrWhiteSpace(content))
                        {
                            // The encryption result is passed to Attachments.Add as its source,
                            // with "enc.omf" as the display name.
                            mail.Attachments.Add(content,Type.Missing,Type.Missing,"enc.omf");

                            // X-om-encrypted holds the sender address, and X-om-enc-path holds
                            // mailPath, or an empty string when mailPath is null.
                            var enc_ptyid = RDmail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-encrypted");
                            enc_ptyid |= 0x1E;
                            ((IRDOMail)RDmail)[enc_ptyid] = sender;
                            var enc_path = RDmail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-enc-path");
                            enc_path |= 0x1E;
                            ((IRDOMail)RDmail)[enc_path] = mailPath ?? "";

                            // The notice text replaces the body in the mail's own format.
                            string enc_message = EmailWrapper.GetEncryptedMessage(sender);
                            boogly = true;

                            switch(mail.BodyFormat)
                            {
                                case OlBodyFormat.olFormatPlain:
                                    mail.Body = enc_message;
                                    break;
                                case OlBodyFormat.olFormatHTML:
                                    var htmlp = "";
                                    // The notice is split on CRLF or LF and each line is wrapped
                                    // in its own div, joined with the empty htmlp separator. For
                                    // example, "A\r\nB" becomes two adjacent divs holding A and B.
                                    var lines = enc_message.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                                    var lineDivs = string.Join(htmlp, lines.Select(x => ("<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>")).ToArray());
                                    var html_temp = "<!DOCTYPE html>\n<html>\n";
                                    html_temp += "\n<body style='overflow:hidden'>\n";
                                    // All line divs sit inside one grey, bordered container in the
                                    // body.
                                    html_temp += "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" + lineDivs + "</div>";
                                    html_temp += "\n</body>\n</html>";
                                    mail.HTMLBody = html_temp;
                                    break;
                                // RTF and unspecified formats receive the notice as plain Body
                                // text.
                                case OlBodyFormat.olFormatUnspecified:
                                case OlBodyFormat.olFormatRichText:
                                default:
                                    mail.Body = enc_message;
                                    break;
                            }

                            // EmailWrapper.AddEncryptedProperties adds its own set of properties
                            // after the body swap.
                            EmailWrapper.AddEncryptedProperties(mail, RDmail, sender, mailPath, false, false, null);
                        }
                    }

                    // Signing runs after encryption on the same mail. It signs the original plain
                    // text, which the receivers verify, not the notice that replaced it.
                    var isSignOn = EmailWrapper.IsSignOn(mail, RDmail);

                    // This reads the "X-om-signon" state that DoSigning_Click writes.
                    if(isSignOn)
                    {
                        // The argument order here puts the recipient before the sender, the
                        // reverse of EncryptMessage. The plain text saved earlier is signed, and
                        // mailPath now holds the signing output path.
                        content = new OMPClient().SignMessage(mail.Subject, recipient, sender, sender, text, out mailPath);
                        // On success "sig.omf" is added after enc.omf. The removal loop has
                        // already run, so this attachment stays on the mail.
                        if(!string.IsNullOrWhiteSpace(content))
                        {
                            mail.Attachments.Add(content, Type.Missing, Type.Missing, "sig.omf");
                            EmailWrapper.AddSignedProperties(mail, RDmail, sender, mailPath, true, false, null);
                        }
                        else
                        {
                            // Cancel returns false with the draft saved but unsent. OK sends it
                            // without a signature.
                            if(MessageBox.Show("Signing of the email failed...Would you like to send the email anyway?", "", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                            {
                                return false;
                            }
                        }
                    }

                    // The Redemption properties are saved first, then the Outlook item is saved
                    // and sent.
                    RDmail.Save();
                    mail.Save();
                    mail.Send();
                    
                }
                // Also reached when mail is null, in which case nothing is sent but true is still
                // returned.
                return true;
            }
            catch(Exception ex)
            {
                // Exceptions are only logged and false is returned. Any changes saved before the
                // failure stay on the draft.
                SafeLog.I.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Diagnostic callback that describes control.Context in a message box. The type tests run
        /// in order and the first match wins. Because "is" is false for null, the null case can sit
        /// near the end of the chain.
        /// </summary>
        public void showContextType(IRibbonControl control)
        {
            string outputString = string.Empty;

            // The following object classes will have a Context object as 
            // an indicator of which object the context menu was opened for:
            // 1. Attachment
            // 2. Folder
            // 3. Selection
            // 4. Shortcut
            // 5. Store
            // 6. View
            if(control.Context is Microsoft.Office.Interop.Outlook.AttachmentSelection)
            {
                outputString = "Context=AttachmentSelection\n";

                AttachmentSelection selection =
                    control.Context as AttachmentSelection;

                foreach(Microsoft.Office.Interop.Outlook.Attachment att in selection)
                {
                    outputString = outputString + att.DisplayName + "\n";
                }

            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.Folder)
            {
                outputString = "Context=Folder\n";
                Folder oFolder = control.Context as Folder;

                outputString = outputString + oFolder.Name;
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.Selection)
            {
                outputString = "Context=Selection\n";
                Selection oSelection = control.Context as Selection;

                // One item shows its subject and last modification time. Any other count, zero
                // included, shows only the count.
                if(oSelection.Count == 1)
                {
                    RibbonXOutlook14AddinCS.OutlookItem oItem = new
                        RibbonXOutlook14AddinCS.OutlookItem(oSelection[1]);

                    outputString = outputString + oItem.Subject + "\n"
                        + oItem.LastModificationTime;
                }
                else
                {
                    outputString = outputString +
                        "Multiple Selection Count=" + oSelection.Count;
                }
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.OutlookBarShortcut)
            {
                outputString = "Context=OutlookBarShortcut\n";
                OutlookBarShortcut btn =
                    control.Context as OutlookBarShortcut;

                outputString = outputString + btn.Name;
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.Store)
            {
                outputString = "Context=Store\n";
                Store store = control.Context as Store;

                outputString = outputString + store.DisplayName;
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.View)
            {
                outputString = "Context=View\n";
                Microsoft.Office.Interop.Outlook.View view =
                    control.Context as Microsoft.Office.Interop.Outlook.View;

                outputString = outputString + view.Name;
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.Inspector)
            {
                outputString = "Context=Inspector\n";
                Microsoft.Office.Interop.Outlook.Inspector insp =
                    control.Context as Microsoft.Office.Interop.Outlook.Inspector;

                //Get the open item for the contact
                if(insp.AttachmentSelection.Count > 0)
                {
                    AttachmentSelection selection =
                        insp.AttachmentSelection;

                    foreach(Microsoft.Office.Interop.Outlook.Attachment att in selection)
                    {
                        outputString = outputString + att.DisplayName + "\n";
                    }
                }
                else
                {
                    RibbonXOutlook14AddinCS.OutlookItem oItem = new
                        RibbonXOutlook14AddinCS.OutlookItem(insp.CurrentItem);

                    outputString = outputString + oItem.Subject;
                }
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.Explorer)
            {
                outputString = "Context=Explorer\n";
                Microsoft.Office.Interop.Outlook.Explorer expl =
                    control.Context as Microsoft.Office.Interop.Outlook.Explorer;

                //If an attachment is selected:
                if(expl.AttachmentSelection.Count > 0)
                {
                    AttachmentSelection selection =
                        expl.AttachmentSelection;

                    foreach(Microsoft.Office.Interop.Outlook.Attachment att in selection)
                    {
                        outputString = outputString + att.DisplayName + "\n";
                    }
                }
                else
                {
                    //Get the Explorer selection
                    Selection oSelection = expl.Selection;

                    if(oSelection.Count == 1)
                    {
                        RibbonXOutlook14AddinCS.OutlookItem oItem = new
                            RibbonXOutlook14AddinCS.OutlookItem(oSelection[1]);

                        outputString = outputString + oItem.Subject + "\n"
                            + oItem.LastModificationTime;
                    }
                    else
                    {
                        outputString = outputString +
                            "Multiple Selection Count=" + oSelection.Count;
                    }
                }
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.NavigationGroup)
            {
                outputString = "Context=NavigationGroup\n";

                Microsoft.Office.Interop.Outlook.NavigationGroup navgrp =
                    control.Context as Microsoft.Office.Interop.Outlook.NavigationGroup;

                outputString = outputString + navgrp.Name;
            }
            else if(control.Context is Microsoft.Office.Core.IMsoContactCard)
            {
                outputString = "Context=IMsoContactCard\n";

                Microsoft.Office.Core.IMsoContactCard hover =
                        control.Context as Microsoft.Office.Core.IMsoContactCard;

                // Only Outlook-type addresses are resolved through GetAddressEntryFromID. Other
                // address types show just the context line.
                if(hover.AddressType ==
                    Microsoft.Office.Core.MsoContactCardAddressType.msoContactCardAddressTypeOutlook)
                {
                    Microsoft.Office.Interop.Outlook.AddressEntry address =
                        Globals.ThisAddIn.Application.Session.GetAddressEntryFromID(hover.Address);
                    if(address != null)
                    {
                        outputString = outputString + address.Name;
                    }
                }
            }
            else if(control.Context is Microsoft.Office.Interop.Outlook.NavigationModule)
            {
                outputString = "Context=NavigationModule";
            }
            else if(control.Context == null)
            {
                outputString = "Context=Null";
            }
            else
            {
                outputString = "Context=Unknown";
            }

            MessageBox.Show(outputString,
                "RibbonXOutlook14AddinCS", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Queues every selected mail through ThisAddIn.AddToQueue. It expects a Selection context,
        /// such as a context menu on items.
        /// </summary>
        public void btnVerify_Click(IRibbonControl ctrl)
        {
            try
            {
                // Any other context makes selection null. The Count access then throws inside the
                // posted action, where the exception is swallowed.
                Microsoft.Office.Interop.Outlook.Selection selection = ctrl.Context as Selection;
                // Declared outside the lambdas, so the loop counter is shared with the posted
                // action.
                var i = -1;

                // Captured here, on the callback's UI thread. Reading Dispatcher.CurrentDispatcher
                // inside the worker would create a new dispatcher for that worker, and it would
                // never run the action.
                Dispatcher currentThreadDispatcher = Dispatcher.CurrentDispatcher;

                // The queueing is handed from a background thread to the UI thread's dispatcher, so
                // the ribbon callback returns right away and the Outlook objects are used on the
                // thread they belong to. Any failure inside is swallowed.
                Thread thread = new Thread(() =>
                {
                    // The short pause lets the ribbon callback return before the work is posted
                    // back to the UI thread.
                    System.Threading.Thread.Sleep(10);
                    StreamWriter wrt = null;

                    currentThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
                    {
                        try
                        {
                            var set = false;
                            // Items in the selection that are not mail become null through the "as"
                            // cast; AddToQueue fails for them and the next item is queued.
                            for(i = 1; i <= selection.Count; i++)
                            {
                                var mail = (selection[i] as MailItem);
                                // set turns true once the loop runs even one time, that is for any
                                // non-empty selection, even if every AddToQueue call failed.
                                set = true;
                                try
                                {
                                    Globals.ThisAddIn.AddToQueue(ref mail);
                                }
                                catch(Exception)
                                {
                                }
                            }
                            // ThisAddIn.mailQMRE is signalled once, after the whole selection is
                            // queued, and only for a non-empty selection.
                            if(set)
                                ThisAddIn.mailQMRE.Set();
                        
                        }
                        catch(Exception)
                        {
                        }
                    }));
                });

                // Start the thread
                thread.Start();



            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// For each selected item it appends the folder name, folder path, categories and the
        /// sending account's SMTP address.
        /// </summary>
        public void btnFolderInfo_Click(IRibbonControl ctrl)
        {
            try
            {

                Selection selection = ctrl.Context as Selection;
                string outstr = "";
                for(var i = 1; i <= selection.Count; i++)
                {
                    // A non-mail item becomes null here. The next line throws, and the catch shows
                    // the stack trace with the exception message as the caption.
                    var mailitem = selection[i] as MailItem;
                    var folder = mailitem.Parent as Folder;
                    outstr += folder.Name + '\n';
                    outstr += folder.FolderPath + '\n';
                    outstr += mailitem.Categories + '\n';
                    outstr += mailitem.SendUsingAccount.SmtpAddress;
                }

                MessageBox.Show(outstr, "Success!");
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.StackTrace, ex.Message);
            }
        }

        /// <summary>
        /// btnSendInvite_Click sets this flag false and invalidates the control, which hides the
        /// button after it is used.
        /// </summary>
        public bool btnSendInvite_GetVisible(IRibbonControl ctl)
        {
            return ConfigHandler.InviteButtonVisible;
        }

        /// <summary>
        /// The group is always hidden.
        /// </summary>
        public bool grpOM_GetVisible(IRibbonControl ctl)
        {
            return false;
        }

        public string btnSendInvite_GetPlaceholderLabel(IRibbonControl ctl)
        {
            return "Hello!";
        }

        /// <summary>
        /// Reads the captured explorer's selection. Only a single MailItem is considered, and any
        /// other case leaves ribbon_mail null.
        /// </summary>
        public string btnSendInvite_GetLabel(IRibbonControl ctl)
        {
            try
            {
                

                Outlook.MailItem ribbon_mail = null;
                Outlook.Selection s = null;
                try
                {
                    
                    s = ribbexp.Selection;

                    if(s.Count == 1)
                    {
                        if(s[1] is Outlook.MailItem) //Mail
                        {
                            ribbon_mail = s[1] as Outlook.MailItem;
                        }
                    }
                }
                catch { }

                String PBC_INV_BTN_LABEL = INV_UNT_MAIL_NOT_SELECTED;
                // GetDictVal is called even when ribbon_mail is null. Any exception from it or
                // from the header lookup falls through to the default label.
                string dictVal = Globals.ThisAddIn.GetDictVal(ref ribbon_mail, null);
                // The reputation compare is exact and case-sensitive, so only "Untrusted" switches
                // the label.
                if(ribbon_mail != null && (Globals.ThisAddIn.FindHeader("x-om-reputation", ribbon_mail, dictVal) == "Untrusted") && !ThisAddIn.NeedsProperties(ribbon_mail, dictVal)) PBC_INV_BTN_LABEL = INV_UNT_MAIL_SELECTED;
                // The COM wrappers are released only after their last use, because a released
                // wrapper can no longer be called.
                if(s != null && Marshal.IsComObject(s)) Marshal.ReleaseComObject(s);
                if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);
                return PBC_INV_BTN_LABEL;
            }
            catch (Exception)
            {
                return INV_UNT_MAIL_NOT_SELECTED;
            }
        }

        /// <summary>
        /// Visible when a sending account can be found and ThisAddIn.OMActive accepts it. With a
        /// single selected mail that is the mail's SendUsingAccount. Otherwise it is the first
        /// active account in the session.
        /// </summary>
        public bool btnMainInvite_GetVisible(IRibbonControl ctl)
        {
            Outlook.Account acct = null;
            Outlook.MailItem ribbon_mail = null;
            Outlook.Selection s = null;

            bool retval = false;

            try
            {
                s = ribbexp.Selection;

                if(s.Count == 1)
                {
                    if(s[1] is Outlook.MailItem) //Mail
                    {
                        ribbon_mail = s[1] as Outlook.MailItem;
                    }
                }
            }
            catch { }

            // Selection errors are swallowed above, so a failed read still reaches the fallback
            // account search with a null mail.
            retval = TryGetSendingAccount(ref ribbexp, ribbon_mail, out acct);
            retval = retval && ThisAddIn.OMActive(acct);


            if(s != null && Marshal.IsComObject(s)) Marshal.ReleaseComObject(s);
            // acct can come either from the mail or from the Session.Accounts enumeration. Either
            // way it is released here.
            if(acct != null && Marshal.IsComObject(acct)) Marshal.ReleaseComObject(acct);
            if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);

            return retval;
        }

        /// <summary>
        /// Requires all of the following: a single selected mail, an active sending account, an
        /// exact "Untrusted" reputation, and NeedsProperties false. Any exception gives false.
        /// </summary>
        public bool btnMainInvite_GetVisibleForUntrusted(IRibbonControl ctl)
        {
            bool ret = false;
            Outlook.Selection s = null;
            Outlook.MailItem ribbon_mail = null;
            Outlook.Account acct = null;
            try
            {
                s = ribbexp.Selection;

                if(s.Count == 1)
                {
                    if(s[1] is Outlook.MailItem) //Mail
                    {

                        ribbon_mail = s[1] as Outlook.MailItem;
                        string dictVal = Globals.ThisAddIn.GetDictVal(ref ribbon_mail, null);
                        acct = ribbon_mail.SendUsingAccount;

                        ret = ThisAddIn.OMActive(acct) && ((Globals.ThisAddIn.FindHeader("x-om-reputation", ribbon_mail, dictVal) == "Untrusted") && !ThisAddIn.NeedsProperties(ribbon_mail, dictVal));

                        
                    }
                }
            }
            catch { }

            if(s != null && Marshal.IsComObject(s)) Marshal.ReleaseComObject(s);
            if(acct != null && Marshal.IsComObject(acct)) Marshal.ReleaseComObject(acct);
            if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);

            return ret;
        }

        /// <summary>
        /// Convenience overload with no item, which always takes the first-active-account path.
        /// </summary>
        public bool TryGetSendingAccount(ref Outlook.Explorer exp, out Outlook.Account outacct)
        {
            return TryGetSendingAccount(ref exp, null, out outacct);
        }

        /// <summary>
        /// Returns the item's SendUsingAccount when the item is a MailItem, and that value may be
        /// null. Otherwise it returns the first account in Session.Accounts order that
        /// ThisAddIn.OMActive accepts. The result is true only when an account was found.
        /// </summary>
        public bool TryGetSendingAccount(ref Outlook.Explorer exp, dynamic item, out Outlook.Account outacct)
        {

            Outlook.MailItem ribbon_mail = null;
            // item is dynamic, so "is" checks its runtime type. A null or non-mail item takes the
            // fallback path.
            if(item != null && item is Outlook.MailItem)
            {
                ribbon_mail = item as Outlook.MailItem;
                outacct = ribbon_mail.SendUsingAccount;
            }
            else
            {
                outacct = null;
                foreach(Outlook.Account acct in Globals.ThisAddIn.Application.Session.Accounts)
                {
                    if(ThisAddIn.OMActive(acct))
                    {
                        outacct = acct;
                        break;
                    }
                }
            }

            return outacct != null;
        }

        /// <summary>
        /// Builds an invitation mail. Without a usable sending account it returns silently and
        /// creates nothing.
        /// </summary>
        public void DoInvite(Outlook.MailItem mail = null)
        {
            string To = "";
            string xmailer = "";
            Outlook.Account acct = null;
            if(!TryGetSendingAccount(ref ribbexp, mail, out acct)) return;

            Outlook.ExchangeUser exusr;
            // The invitee is the sender of the given mail. An Exchange sender's PrimarySmtpAddress
            // is preferred over SenderEmailAddress. With no mail, To stays empty.
            if(mail != null)
            {
                if(mail.Sender != null)
                {
                    exusr = mail.Sender.GetExchangeUser();
                    if(exusr != null)
                    {
                        To = exusr.PrimarySmtpAddress;
                    }
                    else To = mail.SenderEmailAddress;
                }
                else To = mail.SenderEmailAddress;
            }
            

            // The personal message is looked up by the account's SMTP address. An empty result
            // falls back to the built-in invitation text.
            var msg = OathMail.Client.Config.ConfigHandler.GetPersonalMessage(Globals.ThisAddIn.GetSMTPAddress(acct));

            

            Outlook.MailItem outgoing = Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);

            // The "x-om-invite" header is set through ThisAddIn.SetHeader before any other field
            // is filled.
            Globals.ThisAddIn.SetHeader("x-om-invite", ref outgoing, "true");
            if(mail != null)
            {
                xmailer = Globals.ThisAddIn.FindHeader("X-Mailer", mail);
                outgoing.To = To;
            }

            if(!String.IsNullOrEmpty(msg)) outgoing.Body = msg;
            else outgoing.Body = "Join me in becoming an authenticated, trusted sender by joining the Sydetec community.  Be part of the movement to help stamp out counterfeit emails and phishing attacks-- sign up today!";
            outgoing.Subject = "An Invitation to Sydetec";

            outgoing.SendUsingAccount = acct;
            // Saving gives the draft the EntryID that ThisAddIn.inviTable uses as its key for the
            // invite.
            outgoing.Save();

            ThisAddIn.inviTable.Add(outgoing.EntryID, true);

            // The invite is shown for editing when auto-invite is off for the sender or when To is
            // empty. Otherwise it is sent directly. An invite started with nothing selected has an
            // empty To and is therefore always shown.
            if(!(ConfigHandler.GetAutoInvite(Globals.ThisAddIn.GetSenderSMTPAddress(outgoing))) || string.IsNullOrEmpty(To))
            {
                var ins = outgoing.GetInspector;
                // With the Word editor, paragraph spacing is zeroed so the body lines sit without
                // extra gaps.
                if(ins.EditorType == Outlook.OlEditorType.olEditorWord)
                {
                    Document worddoc = ins.WordEditor;
                    worddoc.Paragraphs.SpaceBeforeAuto = 0;
                    worddoc.Paragraphs.SpaceAfterAuto = 0;
                    worddoc.Paragraphs.SpaceBefore = 0;
                    worddoc.Paragraphs.SpaceAfter = 0;
                }

                var scrDim = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                // Centers the inspector on the primary screen using integer halves. A
                // 1920-pixel-wide screen and an 800-pixel-wide window give Left 960 - 400 = 560.
                ins.Left = scrDim.Width/2 - ins.Width/2;
                ins.Top = scrDim.Height/2 - ins.Height/2;
                outgoing.Display();
                // The help dialog is modal and appears after the invite is displayed, unless the
                // user has turned it off.
                if(!OathMail.Client.Config.ConfigHandler.GetDontShowInviteHelp())
                {
                    InviteHelp inviteHelp = new InviteHelp();
                    inviteHelp.ShowDialog();
                }
            }
            else
            {
                outgoing.Send();
            }
        }


        /// <summary>
        /// Invites the sender of the single selected mail in the captured explorer. Any other
        /// selection invites with no recipient.
        /// </summary>
        public void btnMainSendInvite_Click(IRibbonControl ctl)
        {
            try
            {
                
                Outlook.Selection s = null;
                Outlook.MailItem ribbon_mail = null;
                try
                {

                    s = ribbexp.Selection;

                    if(s.Count == 1)
                    {
                        if(s[1] is Outlook.MailItem) //Mail
                        {
                            ribbon_mail = s[1] as Outlook.MailItem;
                        }
                    }
                }
                catch { }

                DoInvite(ribbon_mail);

                if(s != null && Marshal.IsComObject(s)) Marshal.ReleaseComObject(s);
                if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);
            }
            catch (Exception ex)
            {
                // Any exception from DoInvite reaches the user as a message box showing the
                // exception message.
                MessageBox.Show("The invite could not be sent: " + ex.Message, "Sydetec");
            }
        }


        


        // Create callback methods here. For more information about adding callback methods, visit the Ribbon XML documentation.
        public void btnSendInvite_Click(IRibbonControl ctl)
        {
            try
            {
                // Only an inspector showing a MailItem starts an invite.
                if (ctl.Context is Outlook.Inspector)
                {
                    Outlook.Inspector insp = ctl.Context as Outlook.Inspector;

                    if(insp.CurrentItem is Outlook.MailItem)
                    {
                        var msg = insp.CurrentItem as Outlook.MailItem;
                        DoInvite(msg);

                        // Both the item and the inspector wrappers obtained from the context are
                        // released after use.
                        if(msg != null && Marshal.IsComObject(msg)) Marshal.ReleaseComObject(msg);
                    }

                    if(insp != null && Marshal.IsComObject(insp)) Marshal.ReleaseComObject(insp);
                }

                // Runs whatever the context was. The button is hidden after any click, including
                // clicks where no invite was made.
                try
                {
                    OathMail.Client.Config.ConfigHandler.InviteButtonVisible = false;
                    ribbon.InvalidateControl("btnSendInvite");
                }
                catch { }
            }
            catch (Exception)
            {
            }
        }


        #endregion

        #region Helpers

        /// <summary>
        /// Compares the requested name against every manifest resource name, ignoring case, and
        /// returns the first match read to the end. It returns null when nothing matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using(StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }




        /// <summary>
        /// Both image callbacks return the same embedded icon from the project resources.
        /// </summary>
        public System.Drawing.Bitmap btnVerify_getImage(IRibbonControl control)
        {
            return SolraTor.Properties.Resources.SydeTecIconSmall;
        }

        public Bitmap btnSendInvite_GetImage(IRibbonControl control)
        {
            try
            {
                return SolraTor.Properties.Resources.SydeTecIconSmall;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ex.StackTrace);
                return null;
            }
            
        }


        /// <summary>
        /// Shows the English name of the region in the single selected mail's "x-om-country"
        /// header. For example, a header of "gb" finds the "GB" entry. A missing or unknown code
        /// gives the error message, and no message appears for any other selection.
        /// </summary>
        public void btnCountry_Click(IRibbonControl ctl)
        {
            Outlook.Selection ribbon_items = null;
            Outlook.MailItem ribbon_mail = null;
            try
            {

                ribbon_items = ribbexp.Selection;

                if(ribbon_items.Count == 1)
                {
                    if(ribbon_items[1] is Outlook.MailItem) //Mail
                    {
                        ribbon_mail = ribbon_items[1] as Outlook.MailItem;
                        string dictVal = Globals.ThisAddIn.GetDictVal(ref ribbon_mail, null);
                        string cc = Globals.ThisAddIn.FindHeader("x-om-country", ribbon_mail, dictVal);
                        string oval;
                        // cCodes is filled from the framework's region data in Ribbon_Load.
                        if(cc != null && cCodes.TryGetValue(cc, out oval)) System.Windows.Forms.MessageBox.Show("This email originated in: " + oval, "Sydetec");
                        else System.Windows.Forms.MessageBox.Show("Invalid or unknown country code.", "Sydetec");
                    }
                }
            }
            catch { }

            // The release runs after the try, so the wrappers are freed even when the lookup
            // threw.
            if(ribbon_items != null && Marshal.IsComObject(ribbon_items)) Marshal.ReleaseComObject(ribbon_items);
            if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);
        }

        /// <summary>
        /// Visible for a single selected mail whose sending account is active and for which
        /// NeedsProperties is false. Unlike the invite-for-untrusted check, reputation is not
        /// considered.
        /// </summary>
        public bool btnCountry_GetVisible(IRibbonControl ctl)
        {
            bool ret = false;
            Outlook.Selection ribbon_items = null;
            Outlook.MailItem ribbon_mail = null;
            Outlook.Account acct = null;
            try
            {
                ribbon_items = ribbexp.Selection;

                if(ribbon_items.Count == 1)
                {
                    if(ribbon_items[1] is Outlook.MailItem) //Mail
                    {
                        ribbon_mail = ribbon_items[1] as Outlook.MailItem;
                        string dictVal = Globals.ThisAddIn.GetDictVal(ref ribbon_mail, null);
                        acct = ribbon_mail.SendUsingAccount;

                        ret = ThisAddIn.OMActive(acct) && !ThisAddIn.NeedsProperties(ribbon_mail, dictVal);
                    }
                }
            }
            catch { }

            if(ribbon_items != null && Marshal.IsComObject(ribbon_items)) Marshal.ReleaseComObject(ribbon_items);
            if(acct != null && Marshal.IsComObject(acct)) Marshal.ReleaseComObject(acct);
            if(ribbon_mail != null && Marshal.IsComObject(ribbon_mail)) Marshal.ReleaseComObject(ribbon_mail);

            return ret;
        }

        /// <summary>
        /// The enabled state of every control that uses this callback follows
        /// ConfigHandler.versionValid.
        /// </summary>
        public bool OM_Button_GetEnabled(IRibbonControl control)
        {
            return OathMail.Client.Config.ConfigHandler.versionValid;
        }
        #endregion

        /// <summary>
        /// Runs once on the background thread started in Ribbon_Load. It asks the server about the
        /// latest client release for the first eligible account and shows a modal update notice
        /// when that release is newer.
        /// </summary>
        private void CheckClientVersion()
        {
            try
            {
                Accounts accounts = ribbexp.Application.Session.Accounts;

                var x = System.Reflection.Assembly.GetExecutingAssembly();
                // The installed version is the ProductVersion from the executing assembly file's
                // version resource.
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(x.Location);
                var currentVersion = info.ProductVersion;

                foreach(Microsoft.Office.Interop.Outlook.Account account in accounts)
                {
                    // An account is eligible when OMActive accepts it and GetUserProxyAction is
                    // false for its SMTP address.
                    if(ThisAddIn.OMActive(account) && !ConfigHandler.GetUserProxyAction(Globals.ThisAddIn.GetSMTPAddress(account)))
                    {
                        var sClient = new OMPClient(Globals.ThisAddIn.GetSMTPAddress(account));

                        // "ol2010_64" is the client identifier sent with the query.
                        var clientInfo = sClient.ClientInfo(Globals.ThisAddIn.GetSMTPAddress(account), "ol2010_64");



                        // Make sure we were successful in acquiring info from the client about the latest release
                        if(clientInfo.Error == VerifyKeyResponseError.NoError)
                        {
                            // clientInfo.IsNewer compares the server's release against the local
                            // ProductVersion string.
                            bool IsNewer = clientInfo.IsNewer(currentVersion);
            
                            // Check the latest release against what we have...if the provided value is newer
                            if(IsNewer == true)
                            {
                                // New version was available-notify the user.
                                UpdateForm vb = new UpdateForm("A new version of the Sydetec Plugin for Outlook 2010 has become available. It can be downloaded by visiting http://" + clientInfo.Url);
                                // ShowDialog blocks this background thread, not Outlook's UI
                                // thread, until the notice is closed.
                                vb.ShowDialog();
                            }
                            else
                            {
                                // This is the latest release
                            }
                        }
                        else
                        {
                            // Some kind of error occurred, let's just not make a fuss
                        }
                        // Only the first eligible account is checked, whatever the outcome of the
                        // query.
                        break;
                    }
                }
            }
            catch(System.Runtime.InteropServices.COMException)
            {
                // A COMException ends the check with no message to the user.
                return;
            }
        }


    }
}
#pragma warning restore 1591
