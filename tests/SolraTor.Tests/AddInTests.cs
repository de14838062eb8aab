/*
 * Core of the AddInTests partial class: it takes the host and service from the "Service"
 * collection fixture and supplies the helpers the other parts use. Run passes a script command to
 * the host and returns its text output. Items walks a slash-separated folder path, and Find and
 * WaitFor poll, because rating happens asynchronously. Header reads an internet header by name
 * through the MAPI string-property namespace. Two basic tests check that startup loaded the add-in
 * and its ribbon, and that mail between active accounts is rated Trusted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;
using Xunit;
using Exception = System.Exception;

namespace SolraTor.Tests
{
    /// <summary>The add-in, run through the start (OutlookHost) with the service stand-in.</summary>
    [Collection("Service")]
    public partial class AddInTests
    {
        /// <summary>
        /// Property-name prefix for internet headers; appending a header name addresses that header
        /// by name.
        /// </summary>
        private const string Headers = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";
        private const string Alice = ServiceFixture.Alice, Bob = ServiceFixture.Bob, Carol = ServiceFixture.Carol,
            Dave = ServiceFixture.Dave, Erin = ServiceFixture.Erin;
        private readonly ServiceFixture svc;
        private readonly OutlookHost.Host host;

        public AddInTests(ServiceFixture svc)
        {
            this.svc = svc;
            host = svc.Host;
        }

        private string Run(string command)
        {
            return host.Run(command);
        }

        private static string Unique(string subject)
        {
            // Six hex digits from a new GUID make repeated runs and tests use distinct subjects.
            return subject + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Checks every 100 ms and throws TimeoutException once the timeout (20 s by default) has
        /// passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        private StandInMailItem Find(string folder, string subject)
        {
            StandInMailItem found = null;
            // found is set inside the lambda, so the mail from the successful check is the one
            // returned.
            WaitFor(() => (found = Items(folder).FirstOrDefault(m => m.Subject == subject)) != null);
            return found;
        }

        private StandInMailItem[] Items(string folder)
        {
            // The first segment names the store and each later one a subfolder, e.g.
            // "store/Inbox/Sub".
            string[] path = folder.Split('/');
            MAPIFolder f = host.App.Session.Folders[path[0]];
            // Once a lookup yields null, the rest of the path is skipped and an empty array is
            // returned.
            foreach (string name in path.Skip(1)) f = f == null ? null : f.Folders[name];
            // Only StandInMailItem objects in the folder are kept; any other item types are left
            // out.
            return f == null ? new StandInMailItem[0] : f.Items.Cast<object>().OfType<StandInMailItem>().ToArray();
        }

        private static string Header(MailItem mail, string name)
        {
            // Any exception counts as a missing header, so callers only ever see a string or null.
            try { return mail.PropertyAccessor.GetProperty(Headers + name) as string; }
            catch (Exception) { return null; }
        }

        /// <summary>Sends a mail from one profile account to another and fetches it.</summary>
        private StandInMailItem Send(string from, string to, string subject, string body = "Hello there")
        {
            // Send, then receive, so the mail is in the recipient's inbox before Find starts
            // waiting.
            Run("compose " + from + " " + to + " \"" + subject + "\" " + body);
            Run("send");
            Run("receive");
            return Find(to + "/Inbox", subject);
        }

        [Fact]
        public void StartLoadsTheAddInAndItsRibbon()
        {
            Assert.Contains("add-in SolraTor.ThisAddIn", host.Startup);
            string ribbon = Run("ribbon");
            Assert.Contains("tglDecrypt toggleButton \"Decrypt\" [explorer] visible enabled pressed", ribbon);
            Assert.Contains("btnVerify button \"Verify\" [selection] visible enabled", ribbon);
            Assert.DoesNotContain("Exception", ribbon);
        }

        [Fact]
        public void MailFromAnActiveSenderIsVerifiedTrusted()
        {
            var mail = Send(Alice, Bob, Unique("Trusted"));
            WaitFor(() => mail.Categories == "xx, Trusted");
            Assert.Equal("Trusted", Header(mail, "X-OM-Reputation"));
            Assert.Equal("xx", Header(mail, "X-OM-Country"));
            Assert.True(ThisAddIn.MailVerified(mail));
        }
    }
}
