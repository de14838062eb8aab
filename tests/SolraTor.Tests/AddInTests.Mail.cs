/*
 * Tests the add-in's rating of incoming mail and stamping of outgoing mail from end to end. Mail
 * is composed and sent between profile accounts, or written as raw .eml files and dropped in. The
 * host's "receive" command then fetches it, and each test polls until the categories and X-OM
 * headers settle, because rating happens on background threads. Deliver lets a test forge headers
 * that no profile account would send, and Recorded reads the service's state.json to see what was
 * logged for a sent mail. Tests that stop the service or change registry or account settings put
 * them back in finally blocks, so later tests in the shared collection start from the usual state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using OathMail.Client.Config;
using Xunit;

namespace SolraTor.Tests
{
    public partial class AddInTests
    {
        /// <summary>Puts a hand-written mail for an address into the drop (a remote sender).</summary>
        private void Deliver(string from, string to, string subject, string headers = "")
        {
            // A random 32-hex-digit name inside the service root keeps repeated deliveries from
            // colliding.
            var file = Path.Combine(svc.Root, Guid.NewGuid().ToString("N") + ".eml");
            // Headers are joined with CRLF and a blank line ends them, so every extra header
            // passed in must end in its own CRLF, as the callers' strings do. A random Message-ID
            // makes each delivery a distinct mail.
            File.WriteAllText(file, "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nMessage-ID: <"
                + Guid.NewGuid().ToString("N") + "@nowhere.example>\r\n" + headers + "\r\nHello\r\n");
            Run("deliver " + to + " " + file);
        }

        /// <summary>
        /// True once state.json holds a record with this tracking id and recipient and Alice as
        /// sender. The match is on exact serialized text, so it relies on the field order
        /// MessageId, Rcpt, Sender and on no whitespace between fields.
        /// </summary>
        private bool Recorded(string trackingId, string rcpt)
        {
            try
            {
                return File.ReadAllText(Path.Combine(svc.DataDir, "state.json"))
                    .Contains("\"MessageId\":\"" + trackingId + "\",\"Rcpt\":\"" + rcpt + "\",\"Sender\":\"" + Alice + "\"");
            }
            catch (IOException)
            {
                // A missing file, or one being rewritten, counts as "not recorded yet", and
                // WaitFor simply tries again.
                return false;
            }
        }

        [Fact]
        public void MailWithAWrongOrMissingKeyIsMovedToUntrusted()
        {
            // Unique suffixes keep these subjects apart from mails that other tests leave in the
            // shared mailboxes.
            string wrong = Unique("Wrong key"), missing = Unique("No key");
            // One mail carries a bogus key header and the other carries none; the test expects
            // both to be rated alike.
            Deliver(Alice, Bob, wrong, "X-om-authkey: not-a-key\r\n");
            Deliver(Alice, Bob, missing);
            Run("receive");
            foreach (string subject in new[] { wrong, missing })
            {
                var mail = Find("Untrusted", subject);
                // The expected category list puts the country label first ("xx", as for mail with
                // no known origin) and the rating second.
                WaitFor(() => mail.Categories == "xx, Untrusted");
                Assert.Equal("Untrusted", Header(mail, "X-OM-Reputation"));
                // Untrusted mail is moved out of Bob's inbox rather than copied, so it must be
                // gone from there.
                Assert.DoesNotContain(Items(Bob + "/Inbox"), m => m.Subject == subject);
            }
        }

        [Fact]
        public void MailFromAnUnregisteredSenderLosesItsLabel()
        {
            string carol = Unique("From Carol"), stranger = Unique("From a stranger");
            // The compose command takes the sender, the recipients, the subject in quotes, then
            // the body.
            Run("compose " + Carol + " " + Bob + " \"" + carol + "\" hi");
            Run("send");
            // This sender address is unknown to the service.
            Deliver("someone@nowhere.example", Bob, stranger);
            Run("receive");
            foreach (string subject in new[] { carol, stranger })
            {
                var mail = Find(Bob + "/Inbox", subject);
                // Both mails must end up rated UNKNOWN with no category at all.
                WaitFor(() => Header(mail, "X-OM-Reputation") == "UNKNOWN" && mail.Categories == "");
            }
            // Carol's account is not active: her mail went out unstamped.
            Assert.Null(Header(Find(Carol + "/Sent Items", carol), "X-om-authkey"));

            // Without a sender the service cannot rate a mail: past ten tries the queue lets it go
            // and its worker waits again instead of spinning.
            var file = Path.Combine(svc.Root, Guid.NewGuid().ToString("N") + ".eml");
            // This message has no From header, so the service has no sender to rate.
            File.WriteAllText(file, "To: " + Bob + "\r\nSubject: " + Unique("No sender") + "\r\n\r\nHello\r\n");
            Run("deliver " + Bob + " " + file);
            Run("receive");
            // The worker gets time to run through its retries before CPU use is measured.
            Thread.Sleep(5000);
            var process = Process.GetCurrentProcess();
            TimeSpan before = process.TotalProcessorTime;
            Thread.Sleep(3000);
            process.Refresh();
            // Over 3 s of wall time, the whole test process may use under 1.5 s of CPU; a worker
            // that kept retrying without waiting would use close to the full 3 s of one core.
            Assert.True(process.TotalProcessorTime - before < TimeSpan.FromSeconds(1.5), "busy for " + (process.TotalProcessorTime - before));
        }

        [Fact]
        public void WithTheServiceDownMailAwaitsAndIsRetried()
        {
            // Both mails are sent before the service stops, so the older one sits ahead of the
            // other in the queue.
            string gone = Unique("Deleted while queued"), subject = Unique("Service down");
            Run("compose " + Alice + " " + Bob + " \"" + gone + "\" hi");
            Run("send");
            Run("compose " + Alice + " " + Bob + " \"" + subject + "\" hi");
            Run("send");
            svc.Stop();
            OutlookStandIn.StandInMailItem mail = null;
            try
            {
                Run("receive");
                mail = Find(Bob + "/Inbox", subject);
                // Once Awaiting appears, the pause and the second check confirm that it stays and
                // that no reputation header was written while the service was down.
                WaitFor(() => mail.Categories == "Awaiting");
                Thread.Sleep(1500);
                Assert.Equal("Awaiting", mail.Categories);
                Assert.Null(Header(mail, "X-OM-Reputation"));
                // The older mail, first in the queue, is deleted for good: the queue drops it.
                Find(Bob + "/Inbox", gone).Delete();
                // Delete from the Inbox only moves the mail to Deleted Items; the second Delete
                // removes it from the store.
                Find(Bob + "/Deleted Items", gone).Delete();
            }
            finally
            {
                // Restarting in finally keeps a failed assertion from leaving the service down for
                // later tests.
                svc.Start();
            }
            // Retried until the service answers; past 10 tries the queue lets it go and the
            // background rescan (FolderScanThread, pumped every 60 s) queues it again.
            WaitFor(() => mail.Categories == "xx, Trusted", 90);
        }

        [Fact]
        public void MailVerifiedByAProxyIsLabelledFromItsHeaders()
        {
            // Stamped verified by a proxy mail server, while the account's proxy action is off.
            string stamped = Unique("Stamped by the server");
            // The extra headers imitate a proxy mail server that has already verified the mail and
            // set its reputation and country.
            Deliver(Carol, Bob, stamped, "X-om-verified: VERIFIED_KEY_PLACEHOLDER\r\nX-OM-Reputation: Trusted\r\nX-OM-Country: DE\r\n");
            Run("receive");
            var mail = Find(Bob + "/Inbox", stamped);
            // Only the mail's own headers can supply "DE" here, since Carol's profile mail goes
            // out unstamped.
            WaitFor(() => mail.Categories == "DE, Trusted");

            // The proxy action turned on while a mail awaits the service: the proxy's headers go on.
            string key = ConfigHandler.RegPath + @"\" + Bob, waiting = Unique("Awaiting the proxy");
            svc.Stop();
            try
            {
                Deliver(Alice, Bob, waiting);
                Run("receive");
                var awaiting = Find(Bob + "/Inbox", waiting);
                WaitFor(() => awaiting.Categories == "Awaiting");
                Thread.Sleep(1500);
                // Turning the proxy action on while the mail still waits makes the add-in apply
                // the proxy's headers instead of waiting for the service.
                NSDK.Registry.I.Write(ConfigHandler.WritableHKCU, key, "ProxyActionDefault", "1");
                WaitFor(() => Header(awaiting, "X-OM-Reputation") == "Not Verified");
            }
            finally
            {
                // Reset before the service restarts, so no later test runs with Bob's proxy action
                // on.
                NSDK.Registry.I.Write(ConfigHandler.WritableHKCU, key, "ProxyActionDefault", null);
                svc.Start();
            }
            // A mail the service verifies marks it up again for the tests that follow.
            var up = Send(Alice, Bob, Unique("Up again"));
            WaitFor(() => up.Categories == "xx, Trusted");
        }

        [Fact]
        public void LabelsAreMatchedByWholeCategoryName()
        {
            // Calls the add-in's category helpers directly on a new mail item, without any service
            // round trip.
            var addIn = (ThisAddIn)host.Loader.AddIn;
            Microsoft.Office.Interop.Outlook.MailItem mail = host.App.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            mail.Categories = "Awaiting reply";
            // "Awaiting reply" starts with "Awaiting" but is a different category, so AddCategory
            // appends rather than treating it as present.
            addIn.AddCategory(ref mail, "Awaiting");
            Assert.Equal("Awaiting reply, Awaiting", mail.Categories);
            addIn.AddCategoryFirst(ref mail, "xx");
            // Calling AddCategoryFirst twice still yields a single "xx" in the asserted result.
            addIn.AddCategoryFirst(ref mail, "xx");
            // Only the whole "Awaiting" entry is replaced; "Awaiting reply" stays as it is.
            addIn.ReplaceCategory(ref mail, "Awaiting", "Verifying...");
            Assert.Equal("xx, Awaiting reply, Verifying...", mail.Categories);
            // No entry named exactly "Awaiting" is left, so RemoveCategory changes nothing.
            addIn.RemoveCategory(ref mail, "Awaiting");
            Assert.Equal("xx, Awaiting reply, Verifying...", mail.Categories);
        }

        [Fact]
        public void SentMailIsStampedAndItsRecipientsReported()
        {
            // Reports wait while the service counts as down (a test may have stopped it): a verified
            // mail marks it up again.
            var up = Send(Alice, Bob, Unique("Up"));
            WaitFor(() => up.Categories == "xx, Trusted");
            string subject = Unique("Stamped");
            // Two recipients separated by a semicolon; the service must log a record for each.
            Run("compose " + Alice + " " + Bob + ";" + Carol + " \"" + subject + "\" hi");
            Run("send");
            var sent = Find(Alice + "/Sent Items", subject);
            // The tracking id stamped on the Sent Items copy is what Recorded looks up in the
            // state file.
            string id = Header(sent, "X-OM-Tracking-ID");
            Assert.False(string.IsNullOrEmpty(Header(sent, "X-om-authkey")));
            Assert.False(string.IsNullOrEmpty(Header(sent, "x-om-timestamp")));
            WaitFor(() => Recorded(id, Bob) && Recorded(id, Carol));
        }

        [Fact]
        public void VerifyQueuesTheSelectedMails()
        {
            string one = Unique("Verify one"), two = Unique("Verify two");
            // The first mail goes to Erin and to Bob; Bob's copy shows that the service is rating
            // again.
            Run("compose " + Alice + " " + Erin + ";" + Bob + " \"" + one + "\" hi");
            Run("send");
            Run("compose " + Alice + " " + Erin + " \"" + two + "\" hi");
            Run("send");
            Run("receive");
            var bobs = Find(Bob + "/Inbox", one);
            WaitFor(() => bobs.Categories == "xx, Trusted");
            // Erin's account is not active: her copies are left alone.
            var mails = new[] { Find(Erin + "/Inbox", one), Find(Erin + "/Inbox", two) };
            // While Erin's account is inactive, her copies get no category and no reputation
            // header.
            Assert.All(mails, m => Assert.True(m.Categories == "" && Header(m, "X-OM-Reputation") == null));
            ConfigHandler.SetActive(Erin, true);
            try
            {
                var inbox = Items(Erin + "/Inbox").ToList();
                // The select command takes a folder and 1-based positions, hence the +1 on the
                // 0-based IndexOf.
                Run("select " + Erin + "/Inbox " + (inbox.IndexOf(mails[0]) + 1) + " " + (inbox.IndexOf(mails[1]) + 1));
                Run("click btnVerify");
                WaitFor(() => mails.All(m => m.Categories == "xx, Trusted"));

                // A folder made after the account's folders were registered is registered too.
                string three = Unique("Verify three"), projects = Unique("Projects").Replace(' ', '-');
                Run("compose " + Alice + " " + Erin + " \"" + three + "\" hi");
                Run("send");
                // Erin is made inactive for the receive, so the new mail is not rated on arrival
                // and can only be rated through Verify.
                ConfigHandler.SetActive(Erin, false);
                Run("receive");
                var moved = Find(Erin + "/Inbox", three);
                // A subfolder is created under Erin's Inbox after her account is active and
                // registered, and the mail is moved into it.
                moved.Move(host.App.Session.Folders[Erin].Folders["Inbox"].Folders.Add(projects));
                ConfigHandler.SetActive(Erin, true);
                // The moved mail is the only item in the new folder, so its position is 1.
                Run("select " + Erin + "/Inbox/" + projects + " 1");
                Run("click btnVerify");
                WaitFor(() => moved.Categories == "xx, Trusted");
            }
            finally
            {
                // Erin goes back to inactive whatever happened, since other tests expect her
                // copies to be left alone.
                ConfigHandler.SetActive(Erin, false);
            }
        }

        [Fact]
        public void AddingAnAccountInProxyModeRunsTheProxyTest()
        {
            // The credentials are saved up front so the account dialog's changes can be undone in
            // finally.
            var creds = ConfigHandler.GetCredentials(Erin);
            string key = ConfigHandler.RegPath + @"\" + Erin;
            try
            {
                Run("click btnOptions");
                Run("set lstAccounts Erin");
                Run("press Add Account");
                Run("set useProxy true");
                Run("press OK");
                // Choosing proxy mode raises a confirmation dialog; the test waits for it before
                // answering.
                WaitFor(() => Run("dialogs").Contains("use a proxy anyway?"));
                Run("press Yes");
                // The proxy test mail must end up in Deleted Items and never stay in the Inbox.
                WaitFor(() => Items(Erin + "/Deleted Items").Any(m => m.Subject == "Sydetec proxy test"));
                Assert.DoesNotContain(Items(Erin + "/Inbox"), m => m.Subject == "Sydetec proxy test");
                Thread.Sleep(1000);
                // After a short pause the confirmation dialog must not come back.
                Assert.DoesNotContain("use a proxy anyway?", Run("dialogs"));
                // The proxy choice is stored both on the account key and on each of the account's
                // server host entries.
                Assert.Equal("1", NSDK.Registry.I.Read(ConfigHandler.WritableHKCU, key, "ProxyActionDefault", null));
                Assert.True(ConfigHandler.GetServerProxyAction("pop3.sydetec.example"));
                Assert.True(ConfigHandler.GetServerProxyAction("smtp.sydetec.example"));
            }
            finally
            {
                // Cancel closes any dialog still open before the saved credentials, the active
                // flag and the proxy values are reset.
                Run("press Cancel");
                ConfigHandler.SetCredentials(Erin, creds);
                ConfigHandler.SetActive(Erin, false);
                NSDK.Registry.I.Write(ConfigHandler.WritableHKCU, key, "ProxyActionDefault", null);
                foreach (var server in new[] { "pop3", "smtp" })
                    NSDK.Registry.I.Write(ConfigHandler.WritableHKCU, ConfigHandler.RegPath + @"\Servers\" + server + ".sydetec.example", "IsProxy", null);
            }
        }
    }
}
