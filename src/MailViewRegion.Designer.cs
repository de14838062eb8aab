using Outlook = Microsoft.Office.Interop.Outlook;
using OathMail.Client.Config;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System;

namespace SolraTor
{
    internal partial class MailViewRegion : Microsoft.Office.Tools.Outlook.FormRegionBase
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MailViewRegion));
            this.label3 = new System.Windows.Forms.Label();
            this.pictureSigned = new System.Windows.Forms.PictureBox();
            this.pictureEncrypted = new System.Windows.Forms.PictureBox();
            this.pictureDecrypted = new System.Windows.Forms.PictureBox();
            this.lblInvite = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSigned)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureEncrypted)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureDecrypted)).BeginInit();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label3.Location = new System.Drawing.Point(3, 4);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(90, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Sydetec Verified.";
            // 
            // pictureSigned
            // 
            this.pictureSigned.Image = ((System.Drawing.Image)(resources.GetObject("pictureSigned.Image")));
            this.pictureSigned.Location = new System.Drawing.Point(646, 5);
            this.pictureSigned.Name = "pictureSigned";
            this.pictureSigned.Size = new System.Drawing.Size(42, 50);
            this.pictureSigned.TabIndex = 3;
            this.pictureSigned.TabStop = false;
            this.pictureSigned.Visible = false;
            // 
            // pictureEncrypted
            // 
            this.pictureEncrypted.Image = ((System.Drawing.Image)(resources.GetObject("pictureEncrypted.Image")));
            this.pictureEncrypted.Location = new System.Drawing.Point(597, 4);
            this.pictureEncrypted.Name = "pictureEncrypted";
            this.pictureEncrypted.Size = new System.Drawing.Size(51, 51);
            this.pictureEncrypted.TabIndex = 4;
            this.pictureEncrypted.TabStop = false;
            this.pictureEncrypted.Visible = false;
            // 
            // pictureDecrypted
            // 
            this.pictureDecrypted.Image = ((System.Drawing.Image)(resources.GetObject("pictureDecrypted.Image")));
            this.pictureDecrypted.Location = new System.Drawing.Point(704, 4);
            this.pictureDecrypted.Name = "pictureDecrypted";
            this.pictureDecrypted.Size = new System.Drawing.Size(51, 51);
            this.pictureDecrypted.TabIndex = 5;
            this.pictureDecrypted.TabStop = false;
            this.pictureDecrypted.Visible = false;

            // 
            // lblInvite
            // 
            this.lblInvite.AutoSize = true;
            this.lblInvite.ForeColor = System.Drawing.Color.Green;
            this.lblInvite.Location = new System.Drawing.Point(99, 4);
            this.lblInvite.Name = "lblInvite";
            this.lblInvite.Size = new System.Drawing.Size(35, 13);
            this.lblInvite.TabIndex = 8;
            this.lblInvite.Text = "label2";
            // 
            // MailViewRegion
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblInvite);
            this.Controls.Add(this.pictureDecrypted);
            this.Controls.Add(this.pictureEncrypted);
            this.Controls.Add(this.pictureSigned);
            this.Controls.Add(this.label3);
            this.Name = "MailViewRegion";
            this.Size = new System.Drawing.Size(558, 41);
            this.FormRegionShowing += new System.EventHandler(this.MailViewRegion_FormRegionShowing);
            this.FormRegionClosed += new System.EventHandler(this.MailViewRegion_FormRegionClosed);
            ((System.ComponentModel.ISupportInitialize)(this.pictureSigned)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureEncrypted)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureDecrypted)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
            
        }

        #region Factory Manifest

        private static void InitializeManifest(Microsoft.Office.Tools.Outlook.FormRegionManifest manifest, Microsoft.Office.Tools.Outlook.Factory factory)
        {
            manifest.FormRegionName = "SydetecInfo";
            
            manifest.FormRegionType = Microsoft.Office.Tools.Outlook.FormRegionType.Adjoining;

        }

        #endregion

        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.PictureBox pictureSigned;
        private System.Windows.Forms.PictureBox pictureEncrypted;
        private System.Windows.Forms.PictureBox pictureDecrypted;
        private System.Windows.Forms.Label lblInvite;
        private Dictionary<string, EmailInfo> _hash;

        private void MailViewRegion_FormRegionShowing(object sender, System.EventArgs e)
        {
            string setup_path = OathMail.Client.Config.ConfigHandler.SetupPath;
            Redemption.RedemptionLoader.DllLocation64Bit = setup_path.TrimEnd('\\') + "\\redemption64.dll";
            setup_path = OathMail.Client.Config.ConfigHandler.SetupPath;
            Redemption.RedemptionLoader.DllLocation32Bit = setup_path.TrimEnd('\\') + "\\redemption.dll";
            
            Outlook.MailItem mail = this.OutlookItem as Outlook.MailItem;
            AutoSize = true;
            DoFormRegionShowing(mail, lblInvite);
            
            if (mail != null && System.Runtime.InteropServices.Marshal.IsComObject(mail))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mail);
        }

        public static void DoFormRegionShowing(Outlook.MailItem mail, StreamWriter logFile = null)
        {
            DoFormRegionShowing(mail, null, logFile);
        }

        public static void DoFormRegionShowing(Outlook.MailItem mail, Label lblInvite, StreamWriter logFile = null)
        {
            if (mail.SendUsingAccount != null)
                Globals.ThisAddIn.AddToQueue(ref mail);

            Outlook.Account account = null;
            try {
                account = mail.SendUsingAccount;
                string dictVal = Globals.ThisAddIn.GetDictVal(ref mail);

                if (ThisAddIn.OMActive(account) &&
                Globals.ThisAddIn.FindHeader("x-om-reputation", mail, dictVal) == "Untrusted" &&
                !ThisAddIn.NeedsProperties(mail, dictVal) &&
                Globals.ThisAddIn.FindHeader("X-Mailer", mail, dictVal) == "Microsoft Outlook 14.0")
                {
                    lblInvite.Text = "Trust this sender? Invite them to Sydetec using the button above.";
                }
                else
                    lblInvite.Text = "";

            }
            catch { }

            if (account != null && System.Runtime.InteropServices.Marshal.IsComObject(account))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(account);
        }

        public static void VerifyAndMarkMail(Outlook.MailItem mail, Label labelStats = null,
            PictureBox pictureSigned = null, PictureBox pictureEncrypted = null,
            PictureBox pictureDecrypted = null, Dictionary<string, EmailInfo> hash = null, StreamWriter logFile = null) 
        {
            ThisAddIn.mailInProcStatus mailInProcStat = ThisAddIn.mailInProcStatus.Zero;
            bool mailInProc = false;
            bool mailVerified = false;
            string dictVal = "";

            if (mail.SenderEmailAddress != null && ThisAddIn.OMActive(mail.SendUsingAccount) &&
                !mail.SenderEmailAddress.Equals(Globals.ThisAddIn.GetSenderSMTPAddress(mail)))
            {
                string messageId = Globals.ThisAddIn.FindHeader("Message-ID", mail, 0, null, logFile);

                Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                Redemption.RDOMail rdoMail;
                try
                {
                    rdoMail = (Redemption.RDOMail)session.GetRDOObjectFromOutlookObject(mail);
                }
                catch (Exception)
                {
                    return;
                }

                Redemption.RDOAccount rdoAccount = null;
                try
                {
                    rdoAccount = (Redemption.RDOAccount)session.GetRDOObjectFromOutlookObject((Outlook.Account)rdoMail.Account);
                }
                catch (Exception)
                {
                }

                Outlook.Application application = mail.Application;
                Outlook.NameSpace nameSpace = application.Session;
                object mapiObject = nameSpace.MAPIOBJECT;
                if (!session.LoggedOn)
                    session.MAPIOBJECT = mapiObject;

                Outlook.Accounts accounts = nameSpace.Accounts;
                string accountAddress = null;
                Outlook.OlAccountType accountType = Outlook.OlAccountType.olPop3;
                foreach (Outlook.Account olAccount in accounts)
                {
                    if (rdoAccount != null)
                    {
                        if (olAccount.DisplayName == rdoAccount.Name)
                        {
                            accountAddress = Globals.ThisAddIn.GetSMTPAddress(olAccount);
                            accountType = olAccount.AccountType;
                            if (olAccount != null && System.Runtime.InteropServices.Marshal.IsComObject(olAccount))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(olAccount);
                            break;
                        }
                        if (olAccount != null && System.Runtime.InteropServices.Marshal.IsComObject(olAccount))
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(olAccount);
                    }
                }

                if (accountAddress == null)
                {
                    accountAddress = ConfigHandler.UserName;
                    if (rdoAccount != null)
                    {
                        switch (rdoAccount.AccountType)
                        {
                            case Redemption.rdoAccountType.atPOP3:
                                accountAddress = (rdoAccount as Redemption.RDOPOP3Account).SMTPAddress;
                                accountType = Outlook.OlAccountType.olPop3;
                                break;
                            case Redemption.rdoAccountType.atIMAP:
                                accountAddress = (rdoAccount as Redemption.RDOIMAPAccount).SMTPAddress;
                                accountType = Outlook.OlAccountType.olImap;
                                break;
                            case Redemption.rdoAccountType.atHTTP:
                                accountAddress = (rdoAccount as Redemption.RDOHTTPAccount).SMTPAddress;
                                accountType = Outlook.OlAccountType.olHttp;
                                break;
                            case Redemption.rdoAccountType.atLDAP:
                                accountAddress = (rdoAccount as Redemption.RDOLDAPAccount).UserName;
                                accountType = Outlook.OlAccountType.olOtherAccount;
                                break;
                            case Redemption.rdoAccountType.atExchange:
                                accountAddress = (rdoAccount as Redemption.RDOExchangeAccount).CurrentUser.SMTPAddress;
                                accountType = Outlook.OlAccountType.olExchange;
                                break;
                            default:
                                accountAddress = ConfigHandler.UserName;
                                break;
                        }
                    }
                }

                string messageKey = EmailWrapper.GetMessageID(rdoMail);
                if (String.IsNullOrWhiteSpace(messageKey))
                    messageKey = rdoMail.EntryID;
                Redemption.RDOAttachments attachments = rdoMail.Attachments;

                bool blnLabel = false;
                bool blnBubble = false;
                bool blnForeground = false;
                bool blnColumn = false;
                bool encryptedProps = false;

                dictVal = Globals.ThisAddIn.GetDictVal(ref mail, logFile);
                mailInProc = ThisAddIn.mailInProcess.TryGetValue(dictVal, out mailInProcStat);

                mailVerified = ThisAddIn.MailVerified(mail);

                if (logFile != null) logFile.WriteLine("MailViewRegion " + mail.Subject + " " + dictVal + " " + mailInProcStat.ToString() + " " + mailVerified);

                bool ignoreId = false;

                if (mailInProc)
                {
                    if (logFile != null) logFile.WriteLine("Mail is in HT with status" + ThisAddIn.mailInProcess[dictVal].ToString());
                    if (mailVerified)
                    {
                        if (logFile != null) logFile.WriteLine("dictVal: " + dictVal);
                        if (logFile != null) logFile.WriteLine("Mail is verified");

                        if (ThisAddIn.mailInProcess[dictVal].Equals(ThisAddIn.mailInProcStatus.AwaitLabel))
                        {
                            ThisAddIn.mailInProcess[dictVal] = ThisAddIn.mailInProcStatus.InLabel;

                            int tag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "x-om-olid");
                            tag |= 0x1E;
                            string x_om_olid = rdoMail[tag] as string;

                            if (logFile != null)
                            {
                                logFile.WriteLine("We have a winner " + mail.EntryID);
                                logFile.WriteLine("Is ID not valid? " + ignoreId.ToString());
                            }

                            ignoreId = 
                                String.IsNullOrWhiteSpace(mail.EntryID) ||
                                String.IsNullOrEmpty(mail.EntryID);

                            if (!ignoreId)
                                ThisAddIn.mailInProcess[dictVal] = ThisAddIn.mailInProcStatus.InLabel;

                            tag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-OM-Country");
                            tag |= 0x1E;
                            var country2 = rdoMail[tag] as string;

                            tag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "x-om-reputation");
                            tag |= 0x1E;
                            string senderRating = rdoMail[tag] as string;

                            Globals.ThisAddIn.ReplaceCategory(ref mail, ThisAddIn.verifying_label, senderRating, false, Outlook.OlCategoryColor.olCategoryColorBlack);
                            Globals.ThisAddIn.AddCategoryFirst(ref mail, country2, true, Outlook.OlCategoryColor.olCategoryColorBlack);

                            blnLabel = false;
                            blnBubble = false;
                            blnForeground = false;
                            blnColumn = false;

                            if (logFile != null) logFile.WriteLine("Second save reached");
                            DateTime dt = mail.ReceivedTime;
                            Outlook.Folder fldr = mail.Parent;
                            try
                            {

                                mail.Save();

                            }
                            catch (Exception ex)
                            {
                                ThisAddIn.mailInProcess[dictVal] = ThisAddIn.mailInProcStatus.AwaitLabel;

                                Outlook.MailItem savedMail = null;
                                if (blnColumn)
                                {
                                    int i = 0;
                                    int m = 10000;
                                    while (savedMail == null && i < m)
                                    {
                                        savedMail = Globals.ThisAddIn.MailByMessageIDAndDateRange(messageId, dt, dt, fldr, logFile);
                                        if (savedMail != null)
                                        {
                                            string decrypted = Globals.ThisAddIn.FindHeader("x-om-decrypted", savedMail, dictVal, logFile);
                                            if (decrypted.ToLower() != "true")
                                                savedMail = null;
                                        }

                                        i++;

                                        Thread.Sleep(10);
                                    }
                                    if (savedMail != null && ThisAddIn.mailInProcess[dictVal] == ThisAddIn.mailInProcStatus.AwaitLabel)
                                    {
                                        DoFormRegionShowing(savedMail, logFile);
                                    }
                                }
                            }

                        }
                        else
                            if (ThisAddIn.mailInProcess[dictVal] == ThisAddIn.mailInProcStatus.Done)
                            {
                                if (ThisAddIn.NeedsProperties(mail, dictVal))
                                {
                                    ThisAddIn.mailInProcess[dictVal] = ThisAddIn.mailInProcStatus.AwaitLabel;
                                    DoFormRegionShowing(mail, logFile);
                                }

                            }
                    }
                    else
                    {
                        if (ThisAddIn.mailInProcess[dictVal] == ThisAddIn.mailInProcStatus.AwaitHeader)
                        {

                            try
                            {

                                mail.Save();
                            }
                            catch (Exception ex)
                            {
                                if (logFile != null) logFile.WriteLine(ex.ToString());
                            }

                        }
                        else
                            if (ThisAddIn.mailInProcess[dictVal] == ThisAddIn.mailInProcStatus.Done)
                            {
                                try
                                {
                                    if (logFile != null) logFile.WriteLine("Deleting " + mail.Subject + " because it is Done and not verified");
                                    mail.Delete();

                                }
                                catch (Exception ex)
                                {
                                    if (logFile != null) logFile.WriteLine(ex.ToString());
                                }

                            }
                    }
                }
                else
                {
                    if (ThisAddIn.MailVerified(mail, logFile))
                    {
                        bool baseCase = ThisAddIn.NeedsProperties(mail, dictVal);

                        if (OathMail.Client.Config.ConfigHandler.GetUserProxyAction(Globals.ThisAddIn.GetSenderSMTPAddress(mail)) && baseCase)
                        {
                            ThisAddIn.mailInProcess.Add(dictVal, ThisAddIn.mailInProcStatus.AwaitLabel);
                            DoFormRegionShowing(mail, logFile);
                        }
                        else if (baseCase)
                        {
                            Globals.ThisAddIn.SetHeader(ThisAddIn.verified_key_name, ref mail, "", dictVal, logFile);
                            DoFormRegionShowing(mail, logFile);
                        }

                    }
                    else
                    {

                        //*******************************************************
                        //*******************************************************
                        // new sender block
                        //*******************************************************
                        //*******************************************************
                        ThisAddIn.blnMailInProcess = true;
                        ThisAddIn.mailInProcess.Add(dictVal, ThisAddIn.mailInProcStatus.InHeader);
                        if (logFile != null) logFile.WriteLine("Mail is in NOT in HT");
                        DateTime dt = mail.ReceivedTime;
                        Outlook.Folder fldr = mail.Parent;
                        Redemption.SafeMailItem safeMail = new Redemption.SafeMailItem();
                        safeMail.Item = mail;
                        int tag = safeMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-authkey");
                        tag |= 0x1E;
                        string authKey = safeMail[tag] as string;
                        tag = safeMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-tracking-id");
                        tag |= 0x1E;
                        string trackingId = safeMail[tag] as string;
                        tag = safeMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", "X-om-timestamp");
                        tag |= 0x1E;
                        string timestamp = safeMail[tag] as string;
                        if (String.IsNullOrWhiteSpace(authKey))
                        {
                            Redemption.MAPIUtils mapiu = Redemption.RedemptionLoader.new_MAPIUtils();
                            mapiu.MAPIOBJECT = nameSpace.MAPIOBJECT;
                            int PR_TRANSPORT_MESSAGE_HEADERS = 8192030;
                            string hdrs = mapiu.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS) as string;
                            if (hdrs != null)
                            {
                                foreach (string v in hdrs.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string vv = v.Trim();
                                    if (vv.ToLower().StartsWith("x-om-authkey:"))
                                    {
                                        authKey = vv.Substring("x-om-authkey:".Length).Trim();
                                        break;
                                    }
                                }
                            }

                            if (mapiu != null && System.Runtime.InteropServices.Marshal.IsComObject(mapiu))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(mapiu);
                        }
                    
                        if (String.IsNullOrWhiteSpace(authKey))
                        {
                            authKey = "notexist";
                        }

                        NSDK.SafeLog.I.Debug("Form-Region: sending VerifyKey request to server: email:'{0}', sender-email:'{1}', auth-key:'{2}', message-id:'{3}'...",
                                    accountAddress,
                                    safeMail.SenderEmailAddress,
                                    String.IsNullOrEmpty(authKey) ? "" : "***",
                                    safeMail.Item.EntryID);

                        OathMail.Client.VerifyKeyResponse response = null;
                        string ip = Globals.ThisAddIn.FindIP(mail, dictVal, logFile);

                        response = new OathMail.Client.OMPClient().VerifyKey(
                            mail.SendUsingAccount.SmtpAddress,
                            safeMail.SenderEmailAddress,
                            authKey,
                            trackingId,
                            timestamp,
                            safeMail.Item.Subject,
                            ip);

                        NSDK.SafeLog.I.Debug("Form-Region: VerifyKey response...'{0}', '{1}', '{2}', '{3}'...",
                            response != null ? response.Authenticated.ToString() : "",
                            response != null ? response.Trusted.ToString() : "",
                            response != null ? response.Country : "",
                            "");
                        if (response.Error != OathMail.Client.VerifyKeyResponseError.NoError)
                            return;

                        OathMail.Client.Config.OathMailServerPublicCredentials senderCredentials = new OathMail.Client.Config.OathMailServerPublicCredentials()
                        {
                            Email = safeMail.SenderEmailAddress, // The sender now is the one who sent us back the response
                            Username = safeMail.SenderEmailAddress,
                            LastAskTime = DateTime.Now,
                            DontAskAgain = true,
                            Authenticated = response.Authenticated,
                            Trusted = response.Trusted,
                            SenderRating = response.SenderRating,
                            Country = response.Country
                        };

                        #region Add last info  to the email
                        try
                        {
                            var vkey = ThisAddIn.verified_key;
                            int checkedTag = safeMail.GetIDsFromNames(
                                    "{00020386-0000-0000-C000-000000000046}",
                                    ThisAddIn.verified_key_name);
                            checkedTag |= 0x1E;

                            if (logFile != null)
                            {
                                logFile.WriteLine("Attempting verify header...");
                                logFile.WriteLine("checkedtag " + checkedTag);
                            }
                            safeMail[checkedTag] = vkey ?? "NOT-VERIFIED";
                            Globals.ThisAddIn.SetHeader("x-om-authkey", ref mail, "", dictVal, logFile);
                            safeMail.Item.Subject = mail.Subject + ".";

                            if (logFile != null) logFile.WriteLine("Done...");
                        }
                        catch (Exception ex)
                        {
                            if (logFile != null)
                            {
                                logFile.WriteLine(ex.Message);
                                logFile.WriteLine(ex.StackTrace);
                            }
                        }
                        #endregion
                        if (senderCredentials != null)
                        {
                            if (labelStats != null)
                                labelStats.Text = String.Format("{0}, {1}",
                                    senderCredentials.SenderRating.ToString(), senderCredentials.Country);
                        }
                        mailVerified = false;

                        if (senderCredentials.SenderRating != OathMail.Client.SenderRatingEnum.UNKNOWN)
                        {
                            int prop = safeMail.GetIDsFromNames(
                                "{00020386-0000-0000-C000-000000000046}",
                                "X-OM-Reputation");
                            prop |= 0x1E;
                            safeMail[prop] = senderCredentials.SenderRating.ToString();

                            prop = safeMail.GetIDsFromNames(
                                "{00020386-0000-0000-C000-000000000046}",
                                "X-OM-Country");
                            prop |= 0x1E;
                            safeMail[prop] = senderCredentials.Country ?? "unknown";

                            prop = safeMail.GetIDsFromNames(
                                    "{00020386-0000-0000-C000-000000000046}",
                                    "X-OM-olrecvd");
                            prop |= 0x1E;
                            safeMail[prop] = dt.ToString();
                        }

                        if (logFile != null) logFile.WriteLine("Saving " + mail.Subject + " " + mail.EntryID);

                        if (senderCredentials.SenderRating != OathMail.Client.SenderRatingEnum.UNKNOWN)
                        {
                            if (logFile != null) logFile.WriteLine("Attempting to add column values");
                            if (pictureSigned == null)
                            {
                                blnLabel = true;
                                blnForeground = true;
                                blnColumn = true;
                            }
                            mailVerified = true;
                        }

                        if (mail.SendUsingAccount.AccountType == Outlook.OlAccountType.olImap)
                        {
                            Outlook.MailItem savedMail = null;

                            int i = 0;
                            int m = 1000;
                            var bailed = new List<string>();
                            while (savedMail == null && i < m)
                            {
                                savedMail = Globals.ThisAddIn.MailByMessageIDAndDateRange(messageId, dt, dt, fldr, bailed, logFile);
                                if (savedMail != null && !ThisAddIn.MailVerified(savedMail, logFile))
                                {
                                    bailed.Add(savedMail.EntryID);
                                    savedMail = null;
                                }

                                i++;

                                Thread.Sleep(10);
                            }

                            if (savedMail != null && ThisAddIn.mailInProcess[dictVal] == ThisAddIn.mailInProcStatus.AwaitLabel)
                            {
                                DoFormRegionShowing(savedMail, logFile);
                            }
                            else
                                if (logFile != null) logFile.WriteLine("Couldn't find mail; dictval is " + ThisAddIn.mailInProcess.ToString() + ", looked " + i + " times");
                        }

                        //*******************************************************
                        //*******************************************************
                        // checker for signatures and decrypting
                        //*******************************************************
                        //*******************************************************    
                        byte[] signatureBytes = null;
                        byte[] encryptionBytes = null;
                        int signatureAttachmentID = 0;
                        int encryptionAttachmentID = 0;
                        int attachmentIndex = 0;
                        foreach (Redemption.RDOAttachment attachment_i in attachments)
                        {
                            attachmentIndex++;
                            if (logFile != null)
                            {
                                logFile.WriteLine("Looking at " + attachment_i.FileName);
                            }

                            if (attachment_i.DisplayName == "OMP.sig" ||
                            attachment_i.DisplayName == "sig.omf" ||
                            attachment_i.FileName.EndsWith(".OMP.sig.bpg") ||
                            attachment_i.FileName.EndsWith(".sig.omf"))
                            {
                                if (OathMail.Client.Config.ConfigHandler.DoReadSignature)
                                {
                                    signatureBytes = attachment_i.AsArray as byte[];
                                    signatureAttachmentID = attachmentIndex;
                                }
                            }
                            else if (attachment_i.DisplayName == "OMP.enc" ||
                            attachment_i.DisplayName == "enc.omf" ||
                            attachment_i.FileName.EndsWith(".OMP.enc.bpg") ||
                            attachment_i.FileName.EndsWith(".enc.omf"))
                            {
                                if (OathMail.Client.Config.ConfigHandler.DoDecrypt)
                                {
                                    encryptionBytes = attachment_i.AsArray as byte[];
                                    encryptionAttachmentID = (signatureAttachmentID > 0 && attachmentIndex > signatureAttachmentID) ? (attachmentIndex - 1) : attachmentIndex;
                                }
                            }

                            if (null != attachment_i && System.Runtime.InteropServices.Marshal.IsComObject(attachment_i))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment_i);
                        }

                        if (pictureSigned != null) pictureSigned.Visible = false;
                        if (pictureEncrypted != null) pictureEncrypted.Visible = false;
                        if (pictureDecrypted != null) pictureDecrypted.Visible = false;

                        EmailInfo info = null;

                        if (hash == null) hash = new Dictionary<string, EmailInfo>();
                        if (!hash.TryGetValue(messageKey, out info))
                        {
                            if (logFile != null) logFile.WriteLine("Messageid in hash " + messageKey);

                            info = new EmailInfo()
                            {
                                Signed = false,
                                Encrypted = false,
                                Decrypted = false
                            };

                            hash[messageKey] = info;

                            bool encryptedUserProp = false;
                            bool decryptedUserProp = false;
                            bool signedUserProp = false;

                            bool decryptedProps = false;
                            bool signedProps = false;

                            encryptedUserProp = encryptedProps = EmailWrapper.GetEncryptedProperties(mail, rdoMail);
                            decryptedUserProp = decryptedProps = EmailWrapper.GetDecryptedProperties(mail, rdoMail);
                            signedUserProp = signedProps = EmailWrapper.GetSignedProperties(mail, rdoMail);

                            if (decryptedUserProp && decryptedProps)
                            {
                                info.Decrypted = true;
                            }
                            else if (encryptedUserProp && encryptedProps)
                            {
                                info.Encrypted = true;
                            }

                            if (signedProps && signedUserProp)
                            {
                                info.Signed = true;
                            }

                            bool trySignatureVerification = ConfigHandler.DoCacheEncrypted ? !signedUserProp && signatureBytes != null : signatureBytes != null;
                            bool tryMessageDecryption = ConfigHandler.DoCacheEncrypted ? !decryptedUserProp && encryptionBytes != null : encryptionBytes != null;

                            string errMsg = null;

                            if (trySignatureVerification)
                            {
                                bool b_verified = new OathMail.Client.OMPClient().VerifySignedMessage(
                                    accountAddress, 
                                    rdoMail.SenderEmailAddress, 
                                    rdoMail.Body, 
                                    signatureBytes, 
                                    out errMsg);

                                if (b_verified)
                                {
                                    NSDK.SafeLog.I.Debug("Mail Region: VerifySignedMessage success...:'{0}', sender-email:'{1}', auth-key:'{2}', message-id:'{3}'...",
                                        accountAddress,
                                        rdoMail.SenderEmailAddress,
                                        "",
                                        "");
                                    info.Signed = true;

                                    blnLabel = true;
                                    blnBubble = true;
                                    blnColumn = true;
                                    EmailWrapper.AddSignedProperties(mail, rdoMail, accountAddress, errMsg, true, true);
                                    EmailWrapper.AddSignVerifiedProperties(mail, rdoMail, mail.UserProperties, accountAddress, errMsg, true, true);
                                }
                                else
                                {
                                    blnLabel = true;
                                    blnBubble = true;
                                    blnColumn = true;
                                }
                            }

                            if (tryMessageDecryption)
                            {

                                if (logFile != null) logFile.WriteLine("Isencrypted");

                                bool b_decrypted = false;
                                errMsg = null;
                                blnLabel = true;

                                if (ConfigHandler.IsBodyEncrypted(mail.Body))
                                {
                                    if (logFile != null) logFile.WriteLine("Decrypting according to ConfigHandler");
                                    b_decrypted = EmailWrapper.DecryptNow(ref mail, ref rdoMail, false);
                                }
                                else 
                                {
                                    var mailData = new OathMail.Client.OMPClient().DecryptMessage(
                                        accountAddress,
                                        accountAddress,
                                        encryptionBytes, 
                                        out errMsg);

                                    b_decrypted = mailData != null;
                                }
                                if (b_decrypted)
                                {
                                    info.Decrypted = true;
                                }
                                else
                                {
                                    info.Encrypted = true;
                                }
                            }
                            else
                            {
                                mailVerified = false;
                                if (logFile != null)
                                {
                                    logFile.WriteLine("Saving " + System.DateTime.Now.ToString());
                                }
                            }
                        }

                        try
                        {
                            mail.Save();
                        }
                        catch (System.Exception ex)
                        {
                            if (logFile != null)
                            {
                                logFile.WriteLine(ex.Message);
                                logFile.WriteLine(ex.StackTrace);
                            }
                            return;
                        }
                        ThisAddIn.mailInProcess[dictVal] = ThisAddIn.mailInProcStatus.AwaitLabel;
                    }
                }
            }
        }
        private void MailViewRegion_FormRegionClosed(object sender, System.EventArgs e)
        {

        }

        
    }
}
