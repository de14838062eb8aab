/*
 * Lets the user view and change per-account and global add-in settings for the Outlook accounts in
 * the current session. RefreshEmails rebuilds the account list and fills in-memory collections
 * keyed by each account's SMTP address from ConfigHandler. Selecting a row runs LoadSelectedEmail,
 * which copies that account's invite values into the controls, and the checkbox and text handlers
 * write edits back into the collections. Those collections reach ConfigHandler only when OK is
 * clicked. The add, delete and password buttons instead write credentials at once and then rebuild
 * the list.
 */
using System.Windows.Forms;
using OathMail.Client.Config;
using OathMail.Client;
using System;
using System.Collections.Generic;
using System.IO;
using NSDK;

namespace SolraTor
{
    public partial class Options : Form
    {
        /// <summary>
        /// UpdateUntrustedMessage sets this while it changes the checkbox from code, so the
        /// CheckedChanged handlers return early instead of re-entering it.
        /// </summary>
        private bool _isCheckInternal = false;

        /// <summary>
        /// Pending untrusted-sender choice; read from ConfigHandler in the constructor and written
        /// back only in buttonOK_Click.
        /// </summary>
        private OathMail.Client.AuthenticateSenderEnum _authenticateSender;

        /// <summary>
        /// Limits the account-list error box to one showing per form instance, because
        /// RefreshEmails runs in the constructor, on Load and on Shown.
        /// </summary>
        private bool errShown = false;

        public Options()
        {
            InitializeComponent();
            // An exception here is swallowed, so the steps after the failing one are skipped and
            // their controls keep their designer values.
            try
            {
                RefreshEmails();
                _footer.Checked = ConfigHandler.DoFooter;
                _authenticateSender = ConfigHandler.UntrustedAction;
                _emailWarnCheck.Checked = ConfigHandler.GetEmailWarn();
                // Maps the loaded enum onto the checkbox, so it must follow the assignment of
                // _authenticateSender above.
                UpdateUntrustedMessage();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These collections are keyed by the account's SMTP address and rebuilt together by
        /// RefreshEmails. _hash holds {access token, access secret}. The three invite collections
        /// get entries only for active accounts, so the handlers below ignore edits for any other
        /// account.
        /// </summary>
        private List<string> _allEmails = new List<string>();
        private Dictionary<string, string[]> _hash = new Dictionary<string, string[]>();
        private Dictionary<string, bool> _autoInvite = new Dictionary<string, bool>();
        private Dictionary<string, string> _persmsg = new Dictionary<string, string>();
        private Dictionary<string, bool> _usePersmsg = new Dictionary<string, bool>();
        /// <summary>
        /// Each row has an empty first cell for the narrow unlabeled column, then the display name,
        /// the active flag and the proxy flag. For example, an active account "Work" whose outgoing
        /// server does not use the proxy becomes "", "Work", "Y", "N". Other methods read cells 1
        /// and 2 by index, so this order must stay.
        /// </summary>
        private void RefreshEmails()
        {
            _allEmails.Clear();
            _hash.Clear();
            _usePersmsg.Clear();
            _persmsg.Clear();
            _autoInvite.Clear();
            lstAccounts.Items.Clear();
            Microsoft.Office.Interop.Outlook.Accounts acs = null;
            try
            {
                acs = Globals.ThisAddIn.Application.Session.Accounts;
                // The array is sized from the account count. A COM failure part way through skips
                // AddRange and leaves the list empty.
                ListViewItem[] lvis = new ListViewItem[acs.Count];
                int count = 0;
                int omIndex = -1;
                foreach (Microsoft.Office.Interop.Outlook.Account ac in acs)
                {
                    bool omActive = ThisAddIn.OMActive(ac);
                    string active; if (omActive) active = "Y"; else active = "N";

                    string outgoingServer = Globals.ThisAddIn.GetOutgoingServer(ac.DisplayName);
                    bool useServerProxy = false;
                    // If no outgoing server is found, the proxy column shows "N".
                    if (outgoingServer != null) useServerProxy = ConfigHandler.GetServerProxyAction(outgoingServer);
                    string serverProxy = "";
                    if (useServerProxy) serverProxy = "Y"; else serverProxy = "N";

                    lvis[count] = new ListViewItem();
                    lvis[count].SubItems.Add(ac.DisplayName);
                    lvis[count].SubItems.Add(active);
                    lvis[count].SubItems.Add(serverProxy);
                    string email = Globals.ThisAddIn.GetSMTPAddress(ac);
                    _allEmails.Add(email);
                    string[] credentials = new string[]{ConfigHandler.GetAccessToken(email), ConfigHandler.GetAccessSecret(email)};
                    // The entry is stored only when both values exist; if either is missing, the
                    // address stays absent from _hash.
                    if(credentials[0] != null && credentials[1] != null)
                        _hash[email] = credentials;
                    if (omActive)
                    {
                        _autoInvite.Add(email, ConfigHandler.GetAutoInvite(email));
                        string pm = ConfigHandler.GetPersonalMessage(email);
                        // The use-message flag is derived rather than stored: an account counts as
                        // using a personal message exactly when its saved message is non-empty.
                        _usePersmsg.Add(email, !string.IsNullOrEmpty(pm));
                        _persmsg.Add(email, pm);
                        // Remembers the first active account's row so it can be preselected.
                        if (omIndex < 0)
                            omIndex = count;
                    }

                    count++;
                }
                lstAccounts.Items.AddRange(lvis);
                lstAccounts.Refresh();
                // Selecting a row raises SelectedIndexChanged. With no active account nothing gets
                // selected, so the handler is called directly to disable the buttons and hide the
                // invite group.
                if (omIndex >= 0)
                    lstAccounts.Items[omIndex].Selected = true;
                else
                    lstAccounts_SelectedIndexChanged(null, EventArgs.Empty);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                if (!errShown) MessageBox.Show("Sydetec Plugin was unable to get a list of your accounts. This may be caused by a conflict with another add in or mailbox optimization; details may be available in the File menu. If mailbox optimization is taking place, Sydetec may not function properly until it has completed. If you continue to experience issues, please try restarting Outlook.", "Sydetec");
                errShown = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Rereads the selected account's credentials from ConfigHandler into _hash before
            // saving, and sets the entry to null if either value is missing.
            RefreshSelectedEmail(this, EventArgs.Empty);
            foreach (var email in _hash.Keys)
            {
                string f = email;
                string[] grp;
                if (!_hash.TryGetValue(f, out grp)) continue;

                // Null entries stored by RefreshSelectedEmail are also skipped here.
                if (grp == null || grp.Length != 2 || string.IsNullOrWhiteSpace(grp[0]) || string.IsNullOrWhiteSpace(grp[1]))
                    continue; //don't write empty username/passwords

                // Only DontAskAgain is kept from the saved credentials. UseProxy is reread from
                // ConfigHandler, and the address serves as both Email and Username.
                AccountCredentials auth = ConfigHandler.GetCredentials(f);
                ConfigHandler.SetCredentials(f, new AccountCredentials()
                {
                    Email = f,
                    Username = f,
                    AccessToken = grp[0],
                    AccessSecret = grp[1],
                    DontAskAgain = (auth != null) ? auth.DontAskAgain : false,
                    UseProxy = ConfigHandler.GetUserProxyAction(f)
                });
            }
            foreach (var email in _autoInvite.Keys)
            {
                string f = email;
                bool grp;
                if (!_autoInvite.TryGetValue(f, out grp)) continue;
                ConfigHandler.SetAutoInvite(f, grp);
            }
            // Clearing the checkbox saves an empty message, which RefreshEmails reads back as no
            // personal message; for example, text "Hi" with the box cleared is saved as "".
            foreach (var email in _persmsg.Keys)
            {
                string f = email;
                bool use = false;
                if (!_usePersmsg.TryGetValue(f, out use)) continue;
                string grp;
                if (use && _persmsg.TryGetValue(f, out grp))
                    ConfigHandler.SetPersonalMessage(f, grp);
                else
                    ConfigHandler.SetPersonalMessage(f, "");
            }
            // Global settings are saved last. The OK button's DialogResult is set in the designer.
            ConfigHandler.DoFooter = _footer.Checked;
            ConfigHandler.UntrustedAction = _authenticateSender;
            ConfigHandler.SetEmailWarn(_emailWarnCheck.Checked);
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Called directly from buttonOK_Click. It uses gblEmail, the address LoadSelectedEmail
        /// stored last; a blank address leaves _hash unchanged.
        /// </summary>
        private void RefreshSelectedEmail(object sender, EventArgs e)
        {
            string em = gblEmail;
            string[] credentials = new string[]{ConfigHandler.GetAccessToken(em), ConfigHandler.GetAccessSecret(em)};
            if (!string.IsNullOrWhiteSpace(em))
            {
                _hash[em] = (credentials[0] != null && credentials[1] != null) ? credentials : null;
            }
            LoadSelectedEmail();
        }
        /// <summary>
        /// Syncs the invite controls, gblEmail and gblActive with the current selection. The invite
        /// group is shown only for rows whose active cell reads "Y". A value is copied only when
        /// its collection holds an entry for the address; otherwise the control keeps what the
        /// previous account left.
        /// </summary>
        private void LoadSelectedEmail()
        {
            if (lstAccounts.SelectedItems.Count == 0)
            {
                grpInvite.Visible = false;
                gblEmail = null;
                gblActive = false;
            }
            else
            {
                // Outlook's Accounts collection is indexed by the display name in cell 1, and the
                // resulting address keys the collections.
                string em = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
                bool active;if(lstAccounts.SelectedItems[0].SubItems[2].Text == "Y") active = true; else active = false;
                if (!active)
                {
                    grpInvite.Visible = false;
                }
                else
                {
                    // Setting these controls may raise their change handlers. Those handlers
                    // resolve the account from the list selection, which is already the new row,
                    // so they write the same values back into its entries.
                    grpInvite.Visible = true;
                    bool u;
                    string t;
                    bool a;
                    if (_usePersmsg.TryGetValue(em, out u))
                        _chkPersMsg.Checked = u;
                    if (_persmsg.TryGetValue(em, out t))
                        txtPersMsg.Text = t;
                    if (_autoInvite.TryGetValue(em, out a))
                        _chkAutoInvite.Checked = a;
                }
                string[] credentials;
                if(!_hash.TryGetValue(em, out credentials))
                    credentials = null;

                // Updated only after the controls are loaded, so during those loads gblEmail still
                // names the previously selected account.
                gblEmail = em;
                gblActive = active;
            }
        }
        /// <summary>
        /// Address and active flag of the row last loaded; gblEmail is null when nothing is
        /// selected. The button handlers fall back to gblEmail when GetSMTPAddress returns null.
        /// </summary>
        string gblEmail;
        bool gblActive;

        /// <summary>
        /// Also wired to the list's DoubleClick. It opens MiniOptions for the selected account,
        /// saves the credentials it returns, marks the account active and rebuilds the list.
        /// </summary>
        private void _addOMButton_Click(object sender, EventArgs e)
        {
            string currentAccount;
            string activeStatus;
            string accountName;
            if (lstAccounts.SelectedItems.Count == 0)
            {
                return;
            }
            else
            {
                accountName = lstAccounts.SelectedItems[0].SubItems[1].Text;
                currentAccount = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[accountName]);
                activeStatus = lstAccounts.SelectedItems[0].SubItems[2].Text;
                // Falls back to the last loaded address and then to an empty string, so the dialog
                // and the ConfigHandler calls receive no null.
                currentAccount = currentAccount ?? gblEmail;
                currentAccount = currentAccount ?? "";
            }
            // The row index is captured before the list is rebuilt below, so the same row can be
            // selected again.
            int omIndex = lstAccounts.SelectedIndices[0];

            var form = new MiniOptions(true);
            form.Email = currentAccount;
            bool useProxy = ConfigHandler.GetUserProxyAction(currentAccount);
            form.UseProxy = useProxy;
            // The saved token and secret are prefilled only for non-proxy accounts; proxy accounts
            // open with the dialog's own defaults.
            if (!useProxy)
            {
                string token = ConfigHandler.GetAccessToken(currentAccount);
                string secret = ConfigHandler.GetAccessSecret(currentAccount);
                form.AccessToken = (token == null) ? "" : token;
                form.AccessSecret = (secret == null) ? "" : secret;
            }

            var dr = form.ShowDialog();
            if (dr != DialogResult.OK)
            {
                return;
            }
            SafeLog.I.Debug("Mail-Send (preparing): no pass, dialog cancelled, bailing out...'{0}', '{1}', '{2}', '{3}'...", currentAccount, "", "", "");

            AccountCredentials auth;
            // For proxy accounts a fixed placeholder is stored for the token and secret instead of
            // the dialog's values.
            if(form.UseProxy) auth = new AccountCredentials()
            {
                Email = form.Email,
                Username = form.Email,
                AccessToken = "proxy_empty",
                AccessSecret = "proxy_empty",
                DontAskAgain = form.DontAksAgain,
                UseProxy = form.UseProxy,
            };
            else auth = new AccountCredentials()
            {
                Email = form.Email,
                Username = form.Email,
                AccessToken = form.AccessToken,
                AccessSecret = form.AccessSecret,
                DontAskAgain = form.DontAksAgain,
                UseProxy = form.UseProxy,
            };
            // Saved under the address from the selected row, even if the dialog changed
            // form.Email.
            ConfigHandler.SetCredentials(currentAccount, auth);

            if (form.UseProxy)
            {
                // The proxy test email is sent on a separate thread that is never joined, so this
                // method continues without waiting for it.
                System.Threading.ThreadStart ts = () => 
                {
                    Globals.ThisAddIn.SendProxyEmailTest(Globals.ThisAddIn.Application.Session.Accounts[accountName]);
                };
                System.Threading.Thread proxyTestThread = new System.Threading.Thread(ts);
                proxyTestThread.Start();
            }
            ConfigHandler.SetActive(currentAccount, true);
            // RefreshEmails selects the first active account. Because the list allows only one
            // selected row, selecting omIndex afterwards moves the selection back. For example,
            // when editing row 2 while row 0 is active, the refresh selects row 0 and then row 2
            // replaces it.
            RefreshEmails();
            if (omIndex < lstAccounts.Items.Count)
                lstAccounts.Items[omIndex].Selected = true;
            LoadSelectedEmail();
        }

        /// <summary>
        /// After confirmation, overwrites the account's credentials with a blank token and secret
        /// and DontAskAgain set, marks it inactive and rebuilds the list.
        /// </summary>
        private void _deleteOMButton_Click(object sender, EventArgs e)
        {
            if (lstAccounts.SelectedItems.Count == 0) return;
            Microsoft.Office.Interop.Outlook.Accounts acs = Globals.ThisAddIn.Application.Session.Accounts;
            Microsoft.Office.Interop.Outlook.Account ac = acs[lstAccounts.SelectedItems[0].SubItems[1].Text];
            string currentUser = Globals.ThisAddIn.GetSMTPAddress(ac);
            currentUser = currentUser ?? gblEmail;
            currentUser = currentUser ?? "";
            // A blank address stops the method before the confirmation box appears.
            if (string.IsNullOrWhiteSpace(currentUser)) return;
            var ret = MessageBox.Show(string.Format("Disable Sydetec for '{0}'?", currentUser), "Sydetec", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ret == DialogResult.Yes)
            {
                SafeLog.I.Debug("Mail-Send (preparing): no pass, dialog cancelled, bailing out...'{0}', '{1}', '{2}', '{3}'...", currentUser, "", "", "");
                ConfigHandler.SetCredentials(currentUser, new AccountCredentials()
                {
                    Email = currentUser,
                    Username = currentUser,
                    AccessToken = "",
                    AccessSecret = "",
                    DontAskAgain = true
                });
                ConfigHandler.SetActive(currentUser, false);
                RefreshEmails();
                LoadSelectedEmail();
            }
        }

        /// <summary>
        /// The designer places this button inside a group box that starts hidden. It opens
        /// AccountSetup with the address prefilled and saves the credentials it returns, leaving
        /// the active flag unchanged.
        /// </summary>
        private void _updateOMPassButton_Click(object sender, EventArgs e)
        {
            if (lstAccounts.SelectedItems.Count == 0) return;
            // The settings are keyed by the account's address; column 1 is its display name.
            string currentUser = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
            int omIndex = lstAccounts.SelectedIndices[0];
            currentUser = currentUser ?? gblEmail;
            currentUser = currentUser ?? "";
            var dlg = new AccountSetup();
            dlg.UserName = currentUser;
            var ret = dlg.ShowDialog();
            if (ret == DialogResult.OK)
            {
                SafeLog.I.Debug("Mail-Send (preparing): no pass, dialog cancelled, bailing out...'{0}', '{1}', '{2}', '{3}'...", currentUser, "", "", "");
                // The key is the selected address, while Email and Username come from the dialog's
                // UserName, which the user may have edited.
                ConfigHandler.SetCredentials(currentUser, new AccountCredentials()
                {
                    Email = dlg.UserName,
                    Username = dlg.UserName,
                    AccessToken = dlg.AccessToken,
                    AccessSecret = dlg.AccessSecret,
                    DontAskAgain = dlg.DontAksAgain
                });
                RefreshEmails();
                // RefreshEmails cleared the selection: the updated account's row is selected again.
                if (omIndex < lstAccounts.Items.Count)
                    lstAccounts.Items[omIndex].Selected = true;
                LoadSelectedEmail();
            }
        }

        /// <summary>
        /// Shows the selected account's public key file, downloading the keys first when the file
        /// is missing or stale.
        /// </summary>
        private void _viewPublicKeyButton_Click(object sender, EventArgs e)
        {
            if (lstAccounts.SelectedItems.Count == 0) return;
            string currentUser = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
            currentUser = currentUser ?? gblEmail;
            currentUser = currentUser ?? "";
            if (string.IsNullOrWhiteSpace(currentUser)) return;
            string pkpath = Path.Combine(ConfigHandler.AppTempFolderPath, currentUser + "_secret.bpg");
            string publicKeyPath = Path.Combine(ConfigHandler.AppTempFolderPath, currentUser + "_public.bpg");
            // Stale means the last write time plus ConfigHandler.EncryptionKeyExpirationTime is
            // earlier than now; for example, a file written ten days ago with a seven-day expiry
            // triggers a download.
            if (!File.Exists(publicKeyPath) || File.GetLastWriteTime(publicKeyPath) + ConfigHandler.EncryptionKeyExpirationTime < DateTime.Now)
            {
                string accountName = ConfigHandler.LastOMAccountUsed;
                // The download passes ConfigHandler.LastOMAccountUsed with the selected address.
                // If that value is blank, or the download reports failure, no key is shown.
                if (string.IsNullOrWhiteSpace(accountName)) return;
                OMPClient comm = new OMPClient();
                var res = comm.DownloadPublicKeys(accountName, currentUser);
                if (!res) return;
            }
            string publicKey = NSDK.FileUtilities.I.ReadFile(publicKeyPath);
            ViewKey form = new ViewKey()
            {
                PublicKey = publicKey,
                AppLogsPath = ConfigHandler.AppTempFolderPath,
            };
            var dr = form.ShowDialog();
            if (dr != DialogResult.OK) return;
        }

        private void _noActionCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (_isCheckInternal) return;
            _authenticateSender = OathMail.Client.AuthenticateSenderEnum.NoAction;
            UpdateUntrustedMessage();
        }

        private void _move2SpamCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (_isCheckInternal) return;
            _authenticateSender = OathMail.Client.AuthenticateSenderEnum.Move2Spam;
            UpdateUntrustedMessage();
        }

        /// <summary>
        /// Checked maps to Move2Spam and unchecked to NoAction, through the two handlers that
        /// respect _isCheckInternal.
        /// </summary>
        private void _authenticateSenderCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (_authenticateSenderCheck.Checked) _move2SpamCheck_CheckedChanged(sender, e);
            else _noActionCheck_CheckedChanged(sender, e);
        }

        /// <summary>
        /// Shows _authenticateSender on the checkbox; any enum value other than these two leaves
        /// the checkbox as it is. The flag is cleared in finally so a failure cannot leave the
        /// handlers muted.
        /// </summary>
        private void UpdateUntrustedMessage()
        {
            try
            {
                _isCheckInternal = true;
                switch (_authenticateSender)
                {
                    case OathMail.Client.AuthenticateSenderEnum.NoAction:
                        _authenticateSenderCheck.Checked = false;
                        break;

                    case OathMail.Client.AuthenticateSenderEnum.Move2Spam:
                        _authenticateSenderCheck.Checked = true;
                        break;
                }
            }
            finally
            {
                _isCheckInternal = false;
            }
        }
        /// <summary>
        /// Sets the first button's text to "Edit Account" for active rows and "Add Account"
        /// otherwise, and disables both buttons when nothing is selected, before loading the invite
        /// settings.
        /// </summary>
        private void lstAccounts_SelectedIndexChanged(object sender, EventArgs e)
        {
            var items = lstAccounts.SelectedItems;
            if (items.Count == 0)
            {
                _addOMButton.Enabled = false;
                _deleteOMButton.Enabled = false;
            }
            else
            {
                string active = items[0].SubItems[2].Text;
                if (active == "Y") _addOMButton.Text = "Edit Account";
                else _addOMButton.Text = "Add Account";
                _addOMButton.Enabled = true;
                _deleteOMButton.Enabled = true;
            }

            LoadSelectedEmail();
        }

        /// <summary>
        /// Together with the constructor and Shown, this builds the list three times while the
        /// dialog opens.
        /// </summary>
        private void Options_Load(object sender, EventArgs e)
        {
            RefreshEmails();
        }

        private void Options_Shown(object sender, EventArgs e)
        {
            RefreshEmails();
        }

        /// <summary>
        /// The text box's enabled state follows the checkbox even with no selection. The flag is
        /// stored only for accounts that already have an entry, that is, active ones.
        /// </summary>
        private void _chkPersMsg_CheckedChanged(object sender, EventArgs e)
        {
            txtPersMsg.Enabled = _chkPersMsg.Checked;
            if (lstAccounts.SelectedItems.Count == 0) return;
            string em = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
            bool u;
            if (_usePersmsg.TryGetValue(em, out u))
                _usePersmsg[em] = _chkPersMsg.Checked;
        }

        /// <summary>
        /// Each text change replaces the whole stored message for the selected active account;
        /// accounts without an entry are ignored.
        /// </summary>
        private void txtPersMsg_TextChanged(object sender, EventArgs e)
        {
            if (lstAccounts.SelectedItems.Count == 0) return;
            string em = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
            string t;
            if (_persmsg.TryGetValue(em, out t))
                _persmsg[em] = txtPersMsg.Text;
        }

        /// <summary>
        /// Stored only when the selected account already has an entry, so inactive accounts are
        /// ignored.
        /// </summary>
        private void _chkAutoInvite_CheckedChanged(object sender, EventArgs e)
        {
            if (lstAccounts.SelectedItems.Count == 0) return;
            string em = Globals.ThisAddIn.GetSMTPAddress(Globals.ThisAddIn.Application.Session.Accounts[lstAccounts.SelectedItems[0].SubItems[1].Text]);
            bool a;
            if (_autoInvite.TryGetValue(em, out a))
                _autoInvite[em] = _chkAutoInvite.Checked;
        }

        private void btnAbout_Click(object sender, EventArgs e)
        {
            new AboutBox().ShowDialog();
        }

    }
}
