/*
 * Starts and stops the Outlook add-in and stamps outgoing mail. Startup opens the log and reads
 * the last auth check time. It then hooks NewMailEx, ItemSend, NewInspector and the ItemAdd event
 * of each account's Sent Mail folder, and starts five background worker threads. Shutdown unhooks
 * those same handlers. Mail sent from an active account gets auth key, tracking id and timestamp
 * headers, and its recipients go onto msgrcpts under msgrcptLock, with msgrcptMre set afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;
using OathMail.Client;
using OathMail.Client.Config;

namespace SolraTor
{
    public sealed partial class ThisAddIn
    {
        internal Microsoft.Office.Interop.Outlook.Application Application;

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;

        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider) :
                base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        /// <summary>
        /// Where a mail stands in its verification: InHeader while the server call runs,
        /// AwaitLabel once the headers are written, InLabel while the categories are applied,
        /// Done when finished, AwaitHeader to retry.
        /// </summary>
        internal enum mailInProcStatus { Zero, AwaitHeader, InHeader, AwaitLabel, InLabel, Done }

        private const string TransportMessageHeadersSchema = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        internal static Dictionary<string, mailInProcStatus> mailInProcess = new Dictionary<string, mailInProcStatus>();
        static Dictionary<string, VerifyKeyResponse> verifykeyResponses = new Dictionary<string, VerifyKeyResponse>();
        internal static Dictionary<string, bool> inviTable = new Dictionary<string, bool>();
        internal static ManualResetEvent mailQMRE = new ManualResetEvent(false);
        static ManualResetEvent mre;
        static DateTime lastSuccess;
        static string logFilePath, mainlogPath, awaiting_label, htSplitter;
        internal static string verified_key, verified_key_name, verifying_label;
        static bool isSyncing, isFirstRun;

        private List<KeyValuePair<DateTime, string>> mailQueue = new List<KeyValuePair<DateTime, string>>();
        private object mailQLock = new object();
        private Dictionary<string, bool> queued = new Dictionary<string, bool>();
        private Dictionary<string, int> mailQTries = new Dictionary<string, int>();
        private Dictionary<string, Dictionary<string, string>> headerDict = new Dictionary<string, Dictionary<string, string>>();
        private object headerDictLock = new object();
        private Dictionary<string, bool> gblFolders = new Dictionary<string, bool>();
        private Dictionary<string, List<string>> folderExcludes = new Dictionary<string, List<string>>();
        private StreamWriter logFile;
        private ManualResetEvent oldCheckerBlockerMRE = new ManualResetEvent(true);
        private Queue<string> mailQPossible = new Queue<string>();
        private DateTime threadLowerBound;
        private bool masUp = true;
        private int checkInterval = 60000;
        private List<Msgrcpt> msgrcpts = new List<Msgrcpt>();
        private object msgrcptLock = new object();
        private ManualResetEvent msgrcptMre = new ManualResetEvent(false);
        private Outlook.ItemEvents_10_OpenEventHandler untrustedHandler;
        internal Outlook.ApplicationEvents_11_NewMailExEventHandler confirmationHandler;
        private bool _handleNewMailEx = true;
        /// <summary>
        /// The Inspectors collection and each Sent Mail Items collection are kept in fields because
        /// an event hooked on a COM wrapper held only in a local can stop firing once that wrapper
        /// is garbage-collected. Shutdown also needs these same objects to unhook.
        /// </summary>
        private Outlook.Inspectors inspectors;
        private List<Outlook.Items> sentItems = new List<Outlook.Items>();

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            InitLog();
            string lastCheck = NSDK.Registry.I.Read(ConfigHandler.WritableHKCU, ConfigHandler.RegPath, "LastAuthCheck", "");
            // DateTime.TryParse uses the current culture; a missing, empty or unreadable value
            // falls back to the current time.
            if (!DateTime.TryParse(lastCheck, out threadLowerBound)) threadLowerBound = DateTime.Now;

            untrustedHandler = mail_Open_Cancel;
            confirmationHandler = OnNewConfirmationEmailEx;
            // Each handler added here is removed in ThisAddIn_Shutdown, so any new subscription
            // needs a matching removal there.
            Application.NewMailEx += OnNewMailExEx;
            Application.ItemSend += OnItemSend;
            inspectors = Application.Inspectors;
            inspectors.NewInspector += OnNewInspector;
            // One Sent Mail folder per account, taken from the store that the account delivers to.
            foreach (Outlook.Account acct in Application.Session.Accounts)
            {
                Outlook.Items items = acct.DeliveryStore.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail).Items;
                items.ItemAdd += SentItemsMAPIItemAdd;
                sentItems.Add(items);
            }

            // IsBackground lets Outlook's process end without waiting for these threads. They
            // start only after every handler above is hooked.
            foreach (ThreadStart worker in new ThreadStart[] { FolderScanThread, MailQueueThread, CheckPumpThread, PossibleMailThread, RecipientReportThread })
                new Thread(worker) { IsBackground = true }.Start();
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            Application.NewMailEx -= OnNewMailExEx;
            Application.ItemSend -= OnItemSend;
            inspectors.NewInspector -= OnNewInspector;
            foreach (Outlook.Items items in sentItems) items.ItemAdd -= SentItemsMAPIItemAdd;
        }

        /// <summary>
        /// Stamps mail sent from an active account with its auth key, tracking id and timestamp
        /// and hands its recipients to the reporter thread. An invite draft is not sent itself:
        /// InviteSend sends one invite per recipient instead.
        /// </summary>
        private void OnItemSend(object Item, ref bool Cancel)
        {
            Outlook.MailItem mail = Item as Outlook.MailItem;
            // Items that are not a MailItem, such as meeting requests, and mail from accounts
            // where OMActive is false pass through unchanged, with Cancel left false.
            if (mail == null || !OMActive(mail.SendUsingAccount)) return;
            // Only the exact value "true" routes the draft to InviteSend. Setting Cancel then
            // stops Outlook from sending the draft itself.
            if (FindHeader("x-om-invite", mail) == "true")
            {
                InviteSend(mail);
                Cancel = true;
                return;
            }

            string sender = GetSenderSMTPAddress(mail);
            OathMailServerCredentials credentials = ConfigHandler.GetAuthKey(sender);
            string authKey;
            // A new key is requested when none is stored, when the stored one is blank, or when
            // more than ConfigHandler.AuthKeyExpirationTime has passed since LastAskTime.
            // Otherwise the stored key is reused without a server call.
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.AuthKey) || credentials.LastAskTime + ConfigHandler.AuthKeyExpirationTime < DateTime.Now)
            {
                authKey = new OMPClient().GetAuthKey(sender);
                // If GetAuthKey gives null, that is stored too; the blank key then fails the check
                // above on the next send, so the server is asked again.
                ConfigHandler.SetAuthKey(sender, new OathMailServerCredentials() { Email = sender, Username = sender, AuthKey = authKey, LastAskTime = DateTime.Now, DontAskAgain = true });
            }
            else authKey = credentials.AuthKey;
            // A missing key is sent as the literal NO-AUTH-KEY, so this header is set on every
            // mail that reaches this point.
            SetHeader("X-om-authkey", ref mail, authKey ?? "NO-AUTH-KEY");
            string trackingID = EmailWrapper.NewTrackingID(sender);
            SetHeader("X-OM-Tracking-ID", ref mail, trackingID);
            SetHeader("x-om-timestamp", ref mail, OMAuth.GetNewTimestamp().ToString());

            // The Message-ID is given only on the way out, so the tracking id names the mail.
            Msgrcpt msgrcpt = new Msgrcpt(mail.Subject, sender, trackingID);
            // Outlook's Recipients collection is indexed from 1, so the loop runs from 1 to Count
            // inclusive.
            for (int i = 1; i <= mail.Recipients.Count; i++) msgrcpt.addRcpt(mail.Recipients[i].Address);
            // The event is set after the locked add, so anything woken by msgrcptMre finds the new
            // Msgrcpt already in the list.
            lock (msgrcptLock) msgrcpts.Add(msgrcpt);
            msgrcptMre.Set();
        }

        /// <summary>
        /// Sends a mail from the account to itself that RecvProxyEmailTest recognises on arrival,
        /// then fetches it.
        /// </summary>
        internal void SendProxyEmailTest(Outlook.Account account)
        {
            Outlook.MailItem test = Application.CreateItem(Outlook.OlItemType.olMailItem);
            test.SendUsingAccount = account;
            // Addressed to the account's own SMTP address so the test comes back into the same
            // mailbox; the x_om_proxy_test header marks it there.
            test.To = GetSMTPAddress(account);
            test.Subject = "Sydetec proxy test";
            SetHeader("x_om_proxy_test", ref test, "true");
            test.Send();
            StartSendAndReceive();
        }
    }
}
