/*
 * Runs a two-stage account setup dialog on one shared BackgroundWorker. On load it posts the
 * verification code and id to the registration server, and if the server reports success it
 * unlocks the password box. When that first run finishes, the worker's verify handlers are swapped
 * for the setup handlers. Clicking OK then posts the shown email and the typed password; on
 * success it stores the returned access token and secret through ConfigHandler and closes the
 * dialog with OK. A second worker only animates the "Please wait" label while a request runs, and
 * each request's completion cancels it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OathMail.Client.Config;
using System.Windows.Forms;
using System.ComponentModel;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Threading;

namespace SolraTor
{
    public partial class MiniOptionsAccountVerifier : Form
    {
        /// <summary>
        /// Server reply read from the JSON body of both requests, with each field mapped to the
        /// JSON key of the same name. success selects the branch, errorTxt picks the message on
        /// failure, and acctok and accsec become the stored access token and secret.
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
            [DataMember]
            public string vc;
            [DataMember]
            public string vid;
        }

        /// <summary>
        /// Endpoint for the credential request, rebuilt each time it is read, so a changed
        /// ConfigHandler.RegisterUrl is picked up.
        /// </summary>
        static string credDest => ConfigHandler.RegisterUrl + "getcreds.php";

        public string AccessToken { get; set; }
        public string AccessSecret { get; set; }
        /// <summary>
        /// Backed by the read-only email box, so setting it shows the address, and btnOk_Click
        /// later sends that text as the username.
        /// </summary>
        public string Email { 
            get { return txtEmail.Text; }
            set { txtEmail.Text = value; } 
        }

        /// <summary>
        /// Fixed at false here, so the guard in btnOk_Click never returns early.
        /// </summary>
        public bool UseProxy
        {
            get { return false; }
        }

        /// <summary>
        /// Verification code and its id from the constructor; only the first, verifying request
        /// started in MiniOptions_Load sends them.
        /// </summary>
        private string _vercode;
        private int _vercodeid;

        /// <summary>
        /// Two handler sets for the single webWorker. The verify set is attached at load and
        /// detached in webWorker_verify_Completed, which then attaches the setup set; they are kept
        /// as fields so the same instances can be removed.
        /// </summary>
        private DoWorkEventHandler setup_dweh;
        private ProgressChangedEventHandler setup_pceh;
        private RunWorkerCompletedEventHandler setup_rwceh;
        private DoWorkEventHandler verifyAccount_dweh;
        private ProgressChangedEventHandler verifyAccount_pceh;
        private RunWorkerCompletedEventHandler verifyAccount_rwceh;

        /// <summary>
        /// Controls are built first so that setting Email can write to txtEmail; the delegates are
        /// created here, but none is attached until MiniOptions_Load.
        /// </summary>
        public MiniOptionsAccountVerifier(string email, string vercode, int vid)
        {
            InitializeComponent();
            Email = email;
            _vercode = vercode;
            _vercodeid = vid;

            setup_dweh = new DoWorkEventHandler(webWorker_DoWork);
            setup_pceh = new ProgressChangedEventHandler(webWorker_ProgressChanged);
            setup_rwceh = new RunWorkerCompletedEventHandler(webWorker_Completed);

            verifyAccount_dweh = new DoWorkEventHandler(webWorker_verify_DoWork);
            verifyAccount_pceh = new ProgressChangedEventHandler(webWorker_verify_ProgressChanged);
            verifyAccount_rwceh = new RunWorkerCompletedEventHandler(webWorker_verify_Completed);
        }

        private void MiniOptions_Load(object sender, EventArgs e)
        {
            // Attaches only the verify handlers; if the setup set were also attached, both DoWork
            // handlers would run on the first RunWorkerAsync.
            webWorker.DoWork += verifyAccount_dweh;
            webWorker.ProgressChanged += verifyAccount_pceh;
            webWorker.RunWorkerCompleted += verifyAccount_rwceh;
            webTimer.DoWork += new DoWorkEventHandler(webTimer_DoWork);
            webTimer.ProgressChanged += new ProgressChangedEventHandler(webTimer_ProgressChanged);
            webTimer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(webTimer_RunWorkerCompleted);
            // Starts the label animation, which the CancelAsync in webWorker_verify_Completed
            // stops.
            webTimer.RunWorkerAsync();
            // Arguments in the order webWorker_verify_DoWork reads them: the verification code at
            // index 0 and the id as text at index 1.
            List<String> args = new List<string>();
            args.Add(_vercode);
            args.Add(_vercodeid.ToString());
            // Disables OK and the password box while the code is checked;
            // webWorker_verify_Completed re-enables them.
            setFormBusy(true);
            webWorker.RunWorkerAsync(args);
        }

        /// <summary>
        /// Second stage. btnSend starts disabled and is enabled only when the verify run reports 50
        /// or by setFormBusy(false).
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            if (UseProxy) return;
            setFormBusy(true);
            // Restarts the animation that the verify completion cancelled.
            webTimer.RunWorkerAsync();
            
            // The email shown goes at index 0 and the typed password at index 1, as
            // webWorker_DoWork reads them.
            List<String> args = new List<string>();
            args.Add(txtEmail.Text);
            args.Add(txtPass.Text);
            webWorker.RunWorkerAsync(args);
        }

        void webTimer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            
        }

        /// <summary>
        /// Runs until CancelAsync is called. It reports -1 first to show the label, then one count
        /// every 100 ms, then -2 to hide the label once cancellation is seen. Tick 0 changes
        /// nothing, because the label handler acts only on values above zero.
        /// </summary>
        void webTimer_DoWork(object sender, DoWorkEventArgs e)
        {
            int count = 0;
            BackgroundWorker worker = sender as BackgroundWorker;
            webTimer.ReportProgress(-1);
            while (!webTimer.CancellationPending)
            {
                Thread.Sleep(100);
                webTimer.ReportProgress(count++);
            }
            webTimer.ReportProgress(-2);
        }
        /// <summary>
        /// Setup-stage progress: 50 is reported after the credentials are saved and marks the
        /// dialog as OK, and other values are ignored. Closing is left to webWorker_Completed.
        /// </summary>
        private void webWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            
            int p = e.ProgressPercentage;
            switch (p)
            {
                case 50:
                    this.DialogResult = DialogResult.OK;
                    break;
                
            }
        }
        /// <summary>
        /// Ends the setup request whatever its outcome: it re-enables the inputs, stops the
        /// animation and closes only if ProgressChanged set OK, so a failed attempt leaves the
        /// dialog open for another password.
        /// </summary>
        private void webWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            setFormBusy(false);
            webTimer.CancelAsync();
            try
            {               
                this.Invoke(new System.Action(() => { if (DialogResult == DialogResult.OK) Close(); }));
            }
            catch (Exception) { 
                /*The form may have already been closed */ }
        }

        // The workers show their messages on the dialog's own thread: under Mono two threads
        // painting at once crash the graphics library.
        private DialogResult ShowMessage(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // Invoke blocks the worker until the user dismisses the box, so the steps after each
            // message wait for it.
            if (InvokeRequired)
                return (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(text, caption, buttons, icon)));
            return MessageBox.Show(text, caption, buttons, icon);
        }

        /// <summary>
        /// Setup request: posts the email as username and the password as pass, form-encoded.
        /// Uri.EscapeDataString keeps characters such as &amp; or = in a password from splitting
        /// the body.
        /// </summary>
        void webWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<string> args = e.Argument as List<string>;

                string user = args[0], pass = args[1];

                WebRequest req = WebRequest.Create(credDest);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                string postData = "username=" + Uri.EscapeDataString(user) + "&pass=" + Uri.EscapeDataString(pass);
                // After escaping, the body is all ASCII, so its byte count equals its length and
                // ContentLength matches what is written.
                ASCIIEncoding enc = new ASCIIEncoding();
                byte[] data = enc.GetBytes(postData);

                req.ContentLength = data.Length;
                Stream sout = req.GetRequestStream();
                sout.Write(data, 0, data.Length);
                sout.Close();

                WebResponse resp = req.GetResponse();
                if (resp == null)
                {
                    // The user's Yes/No answer becomes DialogResult; with Yes,
                    // MiniOptions_FormClosing cancels the Close below and the dialog stays open.
                    DialogResult = ShowMessage("There was a problem getting your tokens.  Please check your internet connection.  Would you like to try again?", "Sydetec", MessageBoxButtons.YesNo);
                    this.Close();
                }
                else
                {
                    try
                    {
                        Stream responseStream = resp.GetResponseStream();

                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CredResult));

                        CredResult result = (CredResult)ser.ReadObject(responseStream);
                        resp.Close();

                        // On success the email serves as the username, the credentials key and the
                        // active account.
                        if (result.success)
                        {
                            bool configSingleton = true;

                            AccountCredentials creds = new AccountCredentials();
                            creds.UseProxy = false;
                            creds.Username = user;
                            creds.Email = user;
                            creds.AccessToken = result.acctok;
                            creds.AccessSecret = result.accsec;

                            ConfigHandler.SetCredentials(creds.Email, creds);
                            ConfigHandler.SetActive(user, true);
                            ShowMessage("Your tokens have been configured automatically.  You can start using Sydetec!\nIf you have other email accounts registered for Sydetec, you may add them using the preferences panel.", "Sydetec");
                            // Reported only after the message is dismissed, so the dialog turns OK
                            // once the user has read it.
                            webWorker.ReportProgress(50);
                            // Detached so that this handler no longer runs for new mail after
                            // setup succeeds.
                            Globals.ThisAddIn.Application.NewMailEx -= Globals.ThisAddIn.confirmationHandler;
                        }
                        else
                        {
                            // Only these three error texts get a message. Any other text, or none,
                            // shows nothing, and webWorker_Completed leaves the dialog open.
                            string errorTxt = result.errorTxt;
                            if (errorTxt == "invalid username")
                            {
                                ShowMessage("Sydetec was unable to find any credentials for that email.  Please be sure you have properly completed the registration process.", "Sydetec");
                            }
                            else if (errorTxt == "invalid password")
                            {
                                ShowMessage("The password you entered was not valid.  Please re-enter your password, or use the link next to the password field to reset it.", "Sydetec");
                            }
                            else if (errorTxt == "database error")
                            {
                                ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when the reply body cannot be read or parsed as a CredResult.
                        ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers request failures such as an unreachable server or an HTTP error status,
                // which GetResponse raises as a WebException.
                ShowMessage("Sydetec was unable to get a response from the server.  Please try again later.\r\nReason: " + ex.Message, "Sydetec");
            }
        }

        /// <summary>
        /// Verify request: reads args[0] as the verification code and args[1] as its id, and posts
        /// them to olarrive.php as vercode and vid. Success reports 50 to unlock the password
        /// stage, and failure shows a message and then reports 51 to close.
        /// </summary>
        void webWorker_verify_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<string> args = e.Argument as List<string>;

                string user = args[0], pass = args[1];

                WebRequest req = WebRequest.Create(ConfigHandler.RegisterUrl + "olarrive.php");
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";

                // Only the code is escaped; the id comes from an int's ToString in
                // MiniOptions_Load, so it holds only digits and an optional minus sign.
                string postData = "vid=" + pass + "&vercode=" + Uri.EscapeDataString(user);
                ASCIIEncoding enc = new ASCIIEncoding();
                byte[] data = enc.GetBytes(postData);

                req.ContentLength = data.Length;
                Stream sout = req.GetRequestStream();
                sout.Write(data, 0, data.Length);
                sout.Close();

                WebResponse resp = req.GetResponse();
                if (resp == null)
                {
                    DialogResult = ShowMessage("There was a problem creating your account.  Please check your internet connection.  Would you like to try again?", "Sydetec", MessageBoxButtons.YesNo);
                    this.Close();
                }
                else
                {
                    try
                    {
                        Stream responseStream = resp.GetResponseStream();
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CredResult));
                        CredResult result = (CredResult)ser.ReadObject(responseStream);
                        resp.Close();
                        if (result.success)
                        {
                            webWorker.ReportProgress(50);
                        }
                        else
                        {
                            // DB Failure gets a generic message, any other server text is shown as
                            // sent, and a missing text gets the advice to start again.
                            if (result.errorTxt == "DB Failure")
                            {
                                ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                            }
                            else if (result.errorTxt != null)
                            {
                                ShowMessage(result.errorTxt, "Sydetec");
                            }
                            else
                            {
                                ShowMessage("There was an error verifying your account. We recommend that you begin the account creation process again.");
                            }
                        }

                        // Every failure path, the failed request included, reports 51 after its
                        // message box, so the dialog closes once the user dismisses the message.
                        if(!result.success)
                        {
                            webWorker.ReportProgress(51);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowMessage("Sydetec services are currently experiencing technical difficulties.  Please try again later.", "Sydetec");
                        webWorker.ReportProgress(51);
                    }
                }

            }
            catch (Exception ex)
            {
                ShowMessage("Sydetec was unable to get a response from the server.  Please try again later.\r\nReason: " + ex.Message, "Sydetec");
                webWorker.ReportProgress(51);
            }
        }
        /// <summary>
        /// ProgressChanged is raised on the thread that started the worker, here the UI thread
        /// through MiniOptions_Load, so the controls can be changed directly.
        /// </summary>
        void webWorker_verify_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int p = e.ProgressPercentage;
            switch (p)
            {
                case 50:
                    //Account verified
                    txtPass.Enabled = true;
                    btnSend.Enabled = true;
                    lblInstructions.Text = "Your email address has been verified, and you are almost ready to start using Sydetec.  As an additional security measure, please enter your Sydetec password below-- you created this password when you began your account setup.";
                    break;
                // A failure closes the dialog without setting DialogResult.
                case 51:
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Runs after either outcome of the verify request. Swapping the handlers here, once the
        /// verify run has finished, means the next RunWorkerAsync from btnOk_Click runs the setup
        /// handlers alone.
        /// </summary>
        private void webWorker_verify_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            setFormBusy(false);
            webWorker.DoWork -= verifyAccount_dweh;
            webWorker.ProgressChanged -= verifyAccount_pceh;
            webWorker.RunWorkerCompleted -= verifyAccount_rwceh;
            webWorker.DoWork += setup_dweh;
            webWorker.ProgressChanged += setup_pceh;
            webWorker.RunWorkerCompleted += setup_rwceh;
            webTimer.CancelAsync();

        }
        #region Configure
        //Note: You must call setFormBusy from the main UI thread only.
        private void setFormBusy(bool isBusy)
        {
            // Both controls take the opposite of isBusy, and focus goes to the password box when
            // work ends so the user can type straight away.
            btnSend.Enabled = (isBusy ? false : true);
            txtPass.Enabled = (isBusy ? false : true);
            if (!isBusy) txtPass.Focus();
        }
        #endregion

        private void MiniOptions_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A Yes answer to either try-again question keeps the dialog open; any other result
            // lets it close.
            e.Cancel = DialogResult == DialogResult.Yes;
            base.OnClosing(e);
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {
            // Hides this dialog while Options runs modally, then closes with its result if that is
            // OK, and otherwise shows this dialog again.
            Options opt = new Options();
            this.Hide();
            DialogResult = opt.ShowDialog();
            if (DialogResult == DialogResult.OK) Close(); else Show();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // The designer sets WorkerSupportsCancellation, so this request is accepted.
                webWorker.CancelAsync();
            }
            catch (Exception) { }
            // Set before closing so that MiniOptions_FormClosing does not keep the dialog open.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        void webTimer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Example: ticks 1 to 5 each add a dot, giving "Please wait....." at tick 5, and
                // tick 6 resets the text, so the dots repeat every 600 ms, with further resets at
                // 12, 18 and so on. Exceptions from Invoke, such as after the form is disposed,
                // are swallowed.
                lblWait.Invoke(new System.Action(() =>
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
                        }
                    )
                );
            }
            catch (Exception) { }
        }
    }
}
