/*
 * Lets the user pick one of the Outlook session's SMTP addresses and a password, then either
 * fetches access credentials from the registration server or starts a two-step account
 * registration. The IsCreateMode setter decides which pair of DoWork and ProgressChanged handlers
 * is attached to webWorker, and OK starts that worker with the email and passwords while webTimer
 * animates the wait label. The workers talk back through progress codes handled on the dialog's
 * thread: 50 marks success, 1 switches to setup mode and 2 ends a registration. The shared
 * completion handler then stops the timer, re-enables the inputs and decides whether to close.
 * Fetched tokens are either saved through ConfigHandler or, when opened from the options, left in
 * AccessToken and AccessSecret for the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using OathMail.Client.Config;

namespace SolraTor
{
    public partial class MiniOptions : Form
    {
        /// <summary>
        /// Instruction text for the two modes; the IsCreateMode setter writes one of them into
        /// lblInstructions each time it runs.
        /// </summary>
        const string createModeText = "Select the email address with which you would like to use Sydetec, and enter and confirm a new password below. Once you have submitted your request for a Sydetec account, an email will arrive which will assist the Sydetec Outlook Plugin with the completion of the plugin setup.";
        const string setupModeText = "Select the email for which you would like to set up Sydetec (if not already selected) and enter your Sydetec password.  This is the same password you entered when you followed the link in your confirmation email.";
        /// <summary>
        /// Rebuilt on every read, so the setup request follows whatever ConfigHandler.RegisterUrl
        /// holds at that moment.
        /// </summary>
        static string credDest => ConfigHandler.RegisterUrl + "getcreds.php";

        /// <summary>
        /// Starts false; MiniOptions_Load pushes it back through the setter, which is what wires
        /// the worker for the first time.
        /// </summary>
        private bool isCreateMode;
        
        /// <summary>
        /// Delegates for setup mode, kept so the IsCreateMode setter can detach the same pair it
        /// attached; they are built at the end of the constructor, so the setter needs the
        /// constructor to have finished.
        /// </summary>
        private DoWorkEventHandler setup_dweh;
        private ProgressChangedEventHandler setup_pceh;
        private RunWorkerCompletedEventHandler setup_rwceh;

        /// <summary>
        /// Delegates for create mode; the completion delegate targets webWorker_Completed, the same
        /// method as the setup one.
        /// </summary>
        private DoWorkEventHandler createAccount_dweh;
        private ProgressChangedEventHandler createAccount_pceh;
        private RunWorkerCompletedEventHandler createAccount_rwceh;

        /// <summary>
        /// Overwritten with the process returned when the password reset page is opened.
        /// </summary>
        public System.Diagnostics.Process p = new System.Diagnostics.Process();
        /// <summary>
        /// When true, a successful setup request only fills AccessToken and AccessSecret and saves
        /// nothing through ConfigHandler.
        /// </summary>
        bool _fromOptions;
        string accessToken;
        string accessSecret;

        /// <summary>
        /// Switching modes changes which fields show, always unchecks the proxy box, and swaps the
        /// worker handlers so one mode's DoWork runs per request.
        /// </summary>
        public bool IsCreateMode
        {
            get { return isCreateMode; }
            set
            {
                lblPassConf.Visible = value;
                txtPassConf.Visible = value;
                lnkForgot.Visible = !value;
                useProxy.Visible = !value;
                // Unchecking a checked box raises useProxy_CheckedChanged, which enables txtPass
                // again and shows the reset link.
                useProxy.Checked = false;

                if (value)
                {
                    lblInstructions.Text = createModeText;
                    lnkCreate.Text = "I already have a Sydetec account...";
                    // The other mode's handlers are removed before this mode's are added; removing
                    // a delegate that is not attached does nothing.
                    webWorker.DoWork -= setup_dweh;
                    webWorker.ProgressChanged -= setup_pceh;
                    webWorker.RunWorkerCompleted -= setup_rwceh;

                    webWorker.DoWork += createAccount_dweh;
                    webWorker.ProgressChanged += createAccount_pceh;
                    webWorker.RunWorkerCompleted += createAccount_rwceh;
                }
                else 
                {
                    lblInstructions.Text = setupModeText;
                    lnkCreate.Text = "I don't have a Sydetec account...";
                    webWorker.DoWork -= createAccount_dweh;
                    webWorker.ProgressChanged -= createAccount_pceh;
                    webWorker.RunWorkerCompleted -= createAccount_rwceh;
                   
                    webWorker.DoWork += setup_dweh;
                    webWorker.ProgressChanged += setup_pceh;
                    webWorker.RunWorkerCompleted += setup_rwceh;
                }	
                
                isCreateMode = value;
            }			
        }



        public string AccessToken
        { get { return accessToken; } set { accessToken = value; } }

        public string AccessSecret
        { get { return accessSecret; } set { accessSecret = value; } }

        /// <summary>
        /// Reads and writes the checkbox itself, so the value lives only as long as the form's
        /// controls.
        /// </summary>
        public bool UseProxy
        {
            get { return useProxy.Checked; }
            set { useProxy.Checked = value; }
        }

        /// <summary>
        /// Returns true on every call; nothing on the form feeds it.
        /// </summary>
        public bool DontAksAgain
        {
            get { return true; }
        }
       
        /// <summary>
        /// Returns null when nothing is selected, for example when the session has no account with
        /// an SMTP address.
        /// </summary>
        public string Email
        {
            get { return cmbEmails.SelectedItem as string; }
            set { cmbEmails.SelectedItem = value; }
        }

        public MiniOptions(bool fromOptions)
        {
            InitializeComponent();
            _fromOptions = fromOptions;
            
            // Fills the drop-down from the accounts of the running Outlook session.
            Microsoft.Office.Interop.Outlook.Accounts accs = Globals.ThisAddIn.Application.Session.Accounts;
            foreach (Microsoft.Office.Interop.Outlook.Account a in accs)
            {
                // Accounts whose SMTP address comes back null are skipped; with three accounts and
                // one of them lacking an address, the list holds two entries.
                if (a != null && Globals.ThisAddIn.GetSMTPAddress(a) != null) 
                    cmbEmails.Items.Add(Globals.ThisAddIn.GetSMTPAddress(a));
            }
            // release ownership of the Accounts object.  This was causing intermittent Outlook crashing
            if (accs != null && System.Runtime.InteropServices.Marshal.IsComObject(accs))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(accs);
            
            // The first address is preselected; with an empty list the selection stays empty and
            // args[0] later becomes null, which the workers send as an empty string.
            if (cmbEmails.Items.Count > 0)
            {
                cmbEmails.SelectedIndex = 0;
            }

            // Built here but attached only when IsCreateMode is assigned, first of all in
            // MiniOptions_Load.
            setup_dweh = new DoWorkEventHandler(webWorker_DoWork);
            setup_pceh = new ProgressChangedEventHandler(webWorker_ProgressChanged);
            setup_rwceh = new RunWorkerCompletedEventHandler(webWorker_Completed);
            createAccount_dweh = new DoWorkEventHandler(webWorker_createAccount_DoWork);
            createAccount_pceh = new ProgressChangedEventHandler(webWorker_createAccount_ProgressChanged);
            createAccount_rwceh = new RunWorkerCompletedEventHandler(webWorker_Completed);
        }

        #region Events

        private void MiniOptions_Load(object sender, EventArgs e)
        {
            if (_fromOptions) { txtPass.Focus(); } else cmbEmails.Focus();
            // Running the setter with the current value sets the instruction text and attaches the
            // worker handlers for that mode.
            IsCreateMode = isCreateMode;
            // The password box ends up with focus in both branches above.
            txtPass.Focus();
        }

        private void lnkForgot_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the reset page through the shell's default handler for the URL.
            p = System.Diagnostics.Process.Start(ConfigHandler.RegisterUrl + "resetpassword.php");
        }

        // Start the background process, or create a new account.
        private void btnOk_Click(object sender, EventArgs e)
        {
            // The confirmation field only counts in create mode; in setup mode it is hidden and
            // its text is not sent.
            if (IsCreateMode && txtPass.Text != txtPassConf.Text)
            {
                MessageBox.Show("The passwords you entered do not match. Please try again.", "Sydetec");
                txtPass.Focus();
                txtPass.SelectAll();
                return;
            }

            // When the proxy box is checked, no request is sent: the dialog closes with OK and the
            // caller stores the proxy choice.
            if (UseProxy) { this.DialogResult = System.Windows.Forms.DialogResult.OK; return; } else {
                // Locks the inputs and OK until webWorker_Completed unlocks them, so the worker
                // cannot be started twice while busy.
                setFormBusy(true);

                // start the timer here. Its handlers are wired once, however often OK is pressed,
                // and a timer still winding down from the last request keeps running.
                webTimer.DoWork -= new DoWorkEventHandler(webTimer_DoWork);
                webTimer.ProgressChanged -= new ProgressChangedEventHandler(webTimer_ProgressChanged);
                webTimer.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(webTimer_RunWorkerCompleted);
                webTimer.DoWork += new DoWorkEventHandler(webTimer_DoWork);
                webTimer.ProgressChanged += new ProgressChangedEventHandler(webTimer_ProgressChanged);
                webTimer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(webTimer_RunWorkerCompleted);
                // RunWorkerAsync throws on a worker that is still busy, so the timer is only
                // started when it has stopped.
                if (!webTimer.IsBusy) webTimer.RunWorkerAsync();
  
                // The list order is what the DoWork handlers read: [0] email, [1] password, [2]
                // confirmation only in create mode, where webWorker_createAccount_DoWork reads
                // args[2].
                List<string> args = new List<string>();
                args.Add(cmbEmails.SelectedItem as string);
                args.Add(txtPass.Text);
                if (IsCreateMode)
                {
                    args.Add(txtPassConf.Text);
                }

                webWorker.RunWorkerAsync(args);



            }
        }

        /// <summary>
        /// Nothing to do here; hiding the label is driven by the -2 progress report sent before the
        /// loop ends.
        /// </summary>
        private void webTimer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Reports -1 once to show the label, then a rising count every 100 ms until
        /// webWorker_Completed calls CancelAsync, then -2 to hide it; the count starts at 0, a
        /// value the progress handler ignores.
        /// </summary>
        private void webTimer_DoWork(object sender, DoWorkEventArgs e)
        {
            int x = 0;
            BackgroundWorker worker = sender as BackgroundWorker;
            webTimer.ReportProgress(-1);
            while (!webTimer.CancellationPending)
            {
                System.Threading.Thread.Sleep(100);
                webTimer.ReportProgress(x++);
            }
            webTimer.ReportProgress(-2);
            
        }

        /// <summary>
        /// Only code 50 is acted on; the setup worker sends it after the tokens were stored or
        /// handed over, and setting OK ends a modally shown dialog.
        /// </summary>
        private void webWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {            
            int i = e.ProgressPercentage;
            switch (i)
            {
                case 50:
                    this.DialogResult = System.Windows.Forms.DialogResult.OK;					
                    break;
            }
        }

        /// <summary>
        /// Shared by both modes; cancelling the timer lets its loop send -2 and hide the wait
        /// label.
        /// </summary>
        private void webWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            webTimer.CancelAsync();
            
            try
            {
                // Closes on OK, and in create mode also on Cancel, which the create progress
                // handler sets after the confirmation email was queued; if the handle is gone, the
                // Invoke exception is swallowed.
                this.Invoke(new Action(() =>
                    {
                        setFormBusy(false);
                        if (this.DialogResult == System.Windows.Forms.DialogResult.OK ||
                            (IsCreateMode && this.DialogResult == System.Windows.Forms.DialogResult.Cancel))
                            this.Close();
                    }));
            }
            catch { }
        }
        		
		
        // The workers show their messages on the dialog's own thread: under Mono two threads
        // painting at once crash the graphics library.
        private DialogResult ShowMessage(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // From a worker thread the message box is run through Invoke and its result returned
            // to the worker; on the UI thread it is shown directly.
            if (InvokeRequired)
                return (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(text, caption, buttons, icon)));
            return MessageBox.Show(text, caption, buttons, icon);
        }

        /// <summary>
        /// background worker that performs the interaction with the web server
        /// (when not creating a new account)
        /// </summary>
        private void webWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Posts the username and password as a form body to credDest and reads back a JSON
            // CredResult; on success the tokens are stored or kept for the caller and 50 is
            // reported, otherwise a message explains the error and the dialog simply becomes
            // usable again.
            try
            {
                List<string> args = e.Argument as List<string>;
                string username = args[0];
                string password = args[1];

                WebRequest webRequest = WebRequest.Create(credDest);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                string postData = "username=" + Uri.EscapeDataString(username ?? "") + "&pass=" + Uri.EscapeDataString(password ?? "");

                // The escaped body is pure ASCII, and ContentLength must equal the number of bytes
                // written below.
                byte[] byteArray = Encoding.ASCII.GetBytes(postData);
                webRequest.ContentLength = byteArray.Length;

                // The request stream is closed before GetResponse so the server receives the
                // complete body.
                Stream webDataStream = webRequest.GetRequestStream();
                webDataStream.Write(byteArray, 0, byteArray.Length);
                webDataStream.Close();

                WebResponse webResponse = webRequest.GetResponse();
                if (webResponse == null)
                {
                    this.DialogResult = ShowMessage("There was a problem getting your tokens.  Please check your internet connection.  Would you like to try again?", "Sydetec", MessageBoxButtons.YesNo);
                    this.Close();
                }
                else
                {
                    try
                    {
                        
                        Stream webStream = webResponse.GetResponseStream();
                        // Members are matched by the CredResult field names; JSON members that are
                        // absent leave their defaults, so a reply without success reads as false.
                        DataContractJsonSerializer jss = new DataContractJsonSerializer(typeof(CredResult));
                        CredResult cr = (CredResult)jss.ReadObject(webStream);
                        webResponse.Close();
                        if (cr.success)
                        {
                            if (_fromOptions)
                            {
                                this.AccessToken = cr.acctok;
                                this.AccessSecret = cr.accsec;
                            }
                            else
                            {
                                // The email serves as both username and key; UseProxy is false
                                // because a checked proxy box closes the dialog before any request
                                // is sent.
                                AccountCredentials creds = new AccountCredentials();
                                creds.UseProxy = false;
                                creds.Username = username;
                                creds.Email = username;
                                creds.AccessToken = cr.acctok;
                                creds.AccessSecret = cr.accsec;
                                // Credentials are saved under the email, and then that account is
                                // marked active.
                                ConfigHandler.SetCredentials(creds.Email, creds);
                                ConfigHandler.SetActive(username, true);
                                ShowMessage("Your tokens have been configured automatically.  You can start using Sydetec!\nIf you have other email accounts registered for Sydetec, you may add them using the preferences panel.", "Sydetec");
                            }
                            
                            // Handled in webWorker_ProgressChanged, which sets DialogResult to OK.
                            this.webWorker.ReportProgress(50);
                        }
                        else
                        {
                            // errorTxt is compared exactly; any other value shows no message.
                            if (cr.errorTxt == "invalid username")
                            {
                                ShowMessage("Sydetec was unable to find any credentials for that email.  Please be sure you have properly completed the registration process.", "Sydetec");
                            }
                            else if (cr.errorTxt == "invalid password")
                            {
                                ShowMessage("The password you entered was not valid.  Please re-enter your password, or use the link next to the password field to reset it.", "Sydetec");
                            }
                            else if (cr.errorTxt == "database error")
                            {
                                ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when the reply cannot be read or parsed as a CredResult.
                        ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures before a reply is parsed, such as the request or connection
                // failing, and shows the exception text.
                ShowMessage("Sydetec was unable to get a response from the server.  Please try again later.\r\nReason: "+ex.Message, "Sydetec");
                return;
            }
        }

        /// <summary>
        /// background worker that performs the interaction with the web server
        /// (when creating a new account)
        /// </summary>
        private void webWorker_createAccount_DoWork(object sender, DoWorkEventArgs e)
        {
            // Registers in two steps: a GET with the email returns vid and vc, then a POST sends
            // them back with both passwords. On success the add-in starts watching new mail for
            // the confirmation message and reports 2; "already registered" reports 1.
            try
            {
                List<string> args = e.Argument as List<string>;
                string username = args[0];
                string password = args[1];
                string passConf = args[2];

                WebRequest webRequest = WebRequest.Create(ConfigHandler.RegisterUrl + "olrsvp.php?em=" + Uri.EscapeDataString(username ?? ""));
                webRequest.Method = "GET";
                webRequest.ContentType = "application/x-www-form-urlencoded";

                WebResponse webResponse = webRequest.GetResponse();
                
                if (webResponse == null)
                {
                    this.DialogResult = ShowMessage("There was a problem creating your account.  Please check your internet connection.  Would you like to try again?", "Sydetec", MessageBoxButtons.YesNo);
                    this.webWorker.ReportProgress(3);
                }
                else
                {
                    try
                    {
                        Stream webStream = webResponse.GetResponseStream();
                        DataContractJsonSerializer jss = new DataContractJsonSerializer(typeof(CredResult));
                        CredResult cr = (CredResult)jss.ReadObject(webStream);
                        webResponse.Close();
                        if (cr.success)
                        {
                            // second web request to complete registration

                            WebRequest webRequest2 = WebRequest.Create(ConfigHandler.RegisterUrl + "olrsvp.php");
                            webRequest2.Method = "POST";
                            webRequest2.ContentType = "application/x-www-form-urlencoded";
                            // The identifiers from the first reply come back with both passwords,
                            // so the server sees the confirmation as typed.
                            string postData = "vid=" + cr.vid + "&vercode=" + Uri.EscapeDataString(cr.vc) + "&password=" + Uri.EscapeDataString(password ?? "") + "&passconf=" + Uri.EscapeDataString(passConf ?? "");
                            
                            byte[] byteArray = Encoding.ASCII.GetBytes(postData);
                            webRequest2.ContentLength = byteArray.Length;

                            Stream webDataStream = webRequest2.GetRequestStream();
                            webDataStream.Write(byteArray, 0, byteArray.Length);
                            webDataStream.Close();

                            WebResponse webResponse2 = webRequest2.GetResponse();
                            
                            if (webResponse2 == null)
                            {
                                this.DialogResult = ShowMessage("There was a problem creating your account.  Please check your internet connection.  Would you like to try again?", "Sydetec", MessageBoxButtons.YesNo);
                                this.Close();
                            }
                            else
                            {
                                try
                                {
                                    Stream webStream2 = webResponse2.GetResponseStream();
                                    DataContractJsonSerializer jss2 = new DataContractJsonSerializer(typeof(CredResult));
                                    CredResult cr2 = (CredResult)jss2.ReadObject(webStream2);
                                    webResponse2.Close();
                                    
                                    // A successful reply attaches confirmationHandler to Outlook's
                                    // NewMailEx event; the cast to the application events
                                    // interface is how that event is reached here.
                                    if (cr2.success)
                                    {
                                        ((Microsoft.Office.Interop.Outlook.ApplicationEvents_11_Event)Globals.ThisAddIn.Application).NewMailEx += Globals.ThisAddIn.confirmationHandler;
                                        string message = "Your account has been created; there's just one more step.\n";
                                        message += "\n";
                                        message += "An email has been sent to " + username + " to confirm your address.\n";
                                        message += "\n";
                                        message += "When it arrives, the Sydetec Outlook Plugin will use it to automatically configure your plugin.  You will be required to enter your password again to complete the setup process.";
                                        ShowMessage(message, "Sydetec", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        // Code 2 makes the create progress handler set Cancel, and
                                        // webWorker_Completed then closes the dialog in create
                                        // mode.
                                        this.webWorker.ReportProgress(2);

                                    }
                                    else {
                                        
                                        // "DB Failure" gets the generic outage text, any other
                                        // server text is shown as it came, and a missing one gets
                                        // a generic registration message.
                                        if (cr2.errorTxt == "DB Failure") { ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec"); } else if (cr2.errorTxt != null) { ShowMessage(cr2.errorTxt, "Sydetec"); } else { ShowMessage("There was a problem creating your account.  Please try again later or attempt to register your account again.", "Sydetec"); } 

                                    }
                               } catch (Exception ex) { ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec"); }
                            }

                        } else
                        {
                            
                            // "already registered" reports 1 so the dialog turns into setup mode
                            // for that address; other errors only show a message.
                            if (cr.errorTxt == "already registered") { ShowMessage("This email is already registered.  Did you forget your password?", "Sydetec"); this.webWorker.ReportProgress(1); } else if (cr.errorTxt == "DB Failure") { ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec"); } else if (cr.errorTxt != null) { ShowMessage("Sydetec services experienced the following error: "+cr.errorTxt); } 

                        }
                    
                       
                   } catch (Exception ex) { ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec"); }
                
                }
             
             } catch (Exception ex) {
                // Covers failures of the first request, showing the exception text.
                ShowMessage("Sydetec was unable to get a response from the server.  Please try again later.\r\nReason: " + ex.Message, "Sydetec");
            }

        }

        /// <summary>
        /// Runs on the dialog's thread, so it may change controls directly.
        /// </summary>
        private void webWorker_createAccount_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int i = e.ProgressPercentage;
            switch (i)
            {
                case 1: // registration problems
                    // Switching modes here also swaps the completion delegate, but both point to
                    // webWorker_Completed, so this request still has one completion handler.
                    this.IsCreateMode = false;
                    txtPass.Text = "";
                    break;
                case 2: // successfully queued up email

                    // Cancel here is read by webWorker_Completed, which closes on Cancel only in
                    // create mode.
                    this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                  
                    break;


            }
        }

        private void webWorker_createAccount_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            webTimer.CancelAsync();
            
            try
            {
                this.Invoke(new Action(() =>
                {
                    setFormBusy(false);
                    if (this.DialogResult == System.Windows.Forms.DialogResult.OK)
                        this.Close();
                }));
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// A DialogResult of Yes, which only the workers' YesNo prompts can produce, cancels the
        /// close and keeps the dialog open.
        /// </summary>
        private void MiniOptions_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = this.DialogResult == System.Windows.Forms.DialogResult.Yes;
            base.OnClosing(e);
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            // Hides this dialog while Options runs modally; OK from Options closes this one with
            // OK, anything else shows it again.
            Options o = new Options();
            this.Hide();
            DialogResult = o.ShowDialog();
            if (DialogResult == System.Windows.Forms.DialogResult.OK)
                Close();
            else
                this.Show();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Errors from the cancellation request are ignored, so the dialog still closes
                // with Cancel.
                webWorker.CancelAsync();
            }
            catch { }
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        private void webTimer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Ticks 1 to 5 each append a dot and every sixth resets the text, so the label
                // cycles from "Please wait" up to five dots about every 600 ms; -1 shows the label
                // and -2 hides it.
                lblWait.Invoke(new Action(() =>
                    {
                        if (e.ProgressPercentage > 0)
                        {
                            if (e.ProgressPercentage % 6 != 0)
                                lblWait.Text += ".";
                            else
                                lblWait.Text = "Please wait";
                        }
                        else if (e.ProgressPercentage == -1)
                        {
                            lblWait.Visible = true;
                            lblWait.Text = "Please wait";
                        }
                        else if (e.ProgressPercentage == -2)
                        {
                            lblWait.Visible = false;
                            lblWait.Text = "Please wait";
                        }
                    }));
            }
            catch { }
        }

        /// <summary>
        /// Disables the password and hides the reset link while checked, since OK then closes
        /// without sending anything.
        /// </summary>
        private void useProxy_CheckedChanged(object sender, EventArgs e)
        {
            txtPass.Enabled = !useProxy.Checked;
            lnkForgot.Visible = !useProxy.Checked;
            
        }

        private void lnkCreate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Each click flips the mode, swapping fields, texts and worker handlers through the
            // setter.
            this.IsCreateMode = !this.IsCreateMode;
            txtPass.Focus();
        }

        private void setFormBusy(bool isBusy)
        {
            btnSend.Enabled = !isBusy;
            // The reset link shows only when idle and in setup mode.
            lnkForgot.Visible = !isBusy && !IsCreateMode;
            lnkCreate.Visible = !isBusy;
            cmbEmails.Enabled = !isBusy;
            txtPass.Enabled = !isBusy;
            txtPassConf.Enabled = !isBusy;
            useProxy.Enabled = !isBusy;
            // Focus returns to the password box when a request finishes.
            if (!isBusy)
                txtPass.Focus();
        }

        /// <summary>
        /// The JSON shape read from both endpoints; acctok and accsec are used in setup, while vid
        /// and vc feed the second registration request.
        /// </summary>
        [DataContract]
        internal class CredResult
        {
            [DataMember]
            public bool success;
            [DataMember]
            public string errorTxt;
            [DataMember]
            public string acctok;
            [DataMember]
            public string accsec;
            // for the registration server, also add a verification code and vid to the return data.
            [DataMember]
            public string vc;
            [DataMember]
            public string vid;
        }
    }
}
