/*
 * Drives the add-in's ribbon buttons, dialogs and inspector windows through host script commands.
 * It checks both the text the host reports and the effect on the service's state file and the
 * client's registry settings. Index, Open and Draft find mails and windows the way the host
 * addresses them: a folder path plus a 1-based position, or the most recently opened inspector.
 * ReadState and EditState go through state.json with the server's own State data contract; tests
 * use EditState to set up a case such as an invite limit and to put the old values back in
 * finally. StartAnother runs a second host process on a copy of this host's registry and reports
 * what it shows at startup.
 */
extern alias OathMailServer;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using Microsoft.Office.Interop.Outlook;
using OathMail.Client;
using OathMail.Client.Config;
using Xunit;
using State = OathMailServer::OathMailServer.State;

namespace SolraTor.Tests
{
    public partial class AddInTests
    {
        private int Index(string folder, string subject)
        {
            // Find waits until the mail has arrived, and the +1 turns the list's 0-based IndexOf
            // into the host's 1-based position.
            var mail = Find(folder, subject);
            return Items(folder).ToList().IndexOf(mail) + 1;
        }

        private string Open(string folder, string subject)
        {
            // Returns the host's output, which tests search for the name of the window that
            // opened.
            return Run("open " + folder + " " + Index(folder, subject));
        }

        private MailItem Draft()
        {
            // The newest open inspector is taken to be the draft that a button or dialog has just
            // opened.
            return (MailItem)host.App.OpenInspectors.Last().CurrentItem;
        }

        private State ReadState()
        {
            // The whole file is deserialized at once into the server's State type.
            using (var s = File.OpenRead(Path.Combine(svc.DataDir, "state.json")))
                return (State)new DataContractJsonSerializer(typeof(State)).ReadObject(s);
        }

        /// <summary>Changes the service's state file (the service rereads it).</summary>
        private void EditState(Action<State> change)
        {
            // Read, change, write: File.Create truncates the file and the full State is written
            // back, so any field the lambda leaves alone keeps its value as read.
            State st = ReadState();
            change(st);
            using (var s = File.Create(Path.Combine(svc.DataDir, "state.json"))) new DataContractJsonSerializer(typeof(State)).WriteObject(s, st);
        }

        [Fact]
        public void InviteGoesToTheSelectedSender()
        {
            var text = Unique("Carol, come along.");
            try
            {
                var mail = Send(Carol, Bob, Unique("Hi from Carol"));
                // Selecting Carol's mail makes its sender the recipient of the invite.
                Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", mail.Subject));
                Assert.Contains("window opened: \"Sydetec Invite\" (modal)", Run("click btnMainInvite"));
                Run("press OK");
                Assert.Equal(Carol, Draft().To);
                // Both checkboxes belong to the invite draft, and their values are expected to be
                // saved to Bob's settings.
                Run("set chkAutoSend true");
                Run("set chkDefPersMsg true");
                Draft().Body = text;
                // The host reports its own send as cancelled, yet the invite still reaches Carol's
                // inbox on the next receive.
                Assert.Contains("send cancelled", Run("send"));
                Run("receive");
                var invite = Items(Carol + "/Inbox").Single(m => m.Body.Contains(text));
                Assert.StartsWith(Bob + " invites you to OathMail", invite.Body);
                // The client's remaining-invites count must match the count the service holds for
                // Bob.
                Assert.Equal(ReadState().Users.Single(u => u.Email == Bob).Invites, ConfigHandler.GetInvitesRemaining(Bob));
                Run("close");
                Assert.True(ConfigHandler.GetAutoInvite(Bob));
                Assert.Equal(text, ConfigHandler.GetPersonalMessage(Bob));

                // With auto-invite now on, a second click opens no window and the invite still
                // goes out, so Carol ends with two copies of the text.
                Assert.DoesNotContain("window opened", Run("click btnMainInvite"));
                Run("receive");
                Assert.Equal(2, Items(Carol + "/Inbox").Count(m => m.Body.Contains(text)));

                // With no mail selected the invite, from the first active account, has no recipient
                // and is shown for editing; closing it keeps that account's auto-invite.
                ConfigHandler.SetAutoInvite(Alice, true);
                // Selecting the folder without a position leaves no mail selected.
                Run("select " + Bob + "/Inbox");
                Run("click btnMainInvite");
                Run("press OK");
                Run("close");
                Assert.True(ConfigHandler.GetAutoInvite(Alice));
            }
            finally
            {
                ConfigHandler.SetAutoInvite(Alice, false);
                ConfigHandler.SetAutoInvite(Bob, false);
                ConfigHandler.SetPersonalMessage(Bob, "");
            }
        }

        [Fact]
        public void PastTheLimitTheUserIsToldWhoWasNotInvited()
        {
            // stored is the client's own count; invites receives the service's count from inside
            // the EditState lambda so it can be restored.
            int invites = 0, stored = ConfigHandler.GetInvitesRemaining(Alice);
            // A limit of 1 with two recipients makes exactly one of them run out.
            EditState(s => { var u = s.Users.Single(x => x.Email == Alice); invites = u.Invites; u.Invites = 1; });
            try
            {
                Run("select " + Alice + "/Inbox");
                Run("click btnMainInvite");
                Run("set chkDontShow true");
                Run("press OK");
                Assert.True(ConfigHandler.GetDontShowInviteHelp());
                var subject = Unique("Join us");
                // Carol is listed first and is the one invited; Dave, past the limit, must be
                // named in the dialog.
                Draft().To = Carol + "; " + Dave;
                Draft().Subject = subject;
                Assert.Contains("window opened: \"Sydetec\" (modal)", Run("send"));
                Assert.Contains("out of invites:\n\n" + Dave + "\n", Run("dialogs"));
                Run("press OK");
                Assert.Equal(0, ConfigHandler.GetInvitesRemaining(Alice));
                Run("close");
                Run("receive");
                // Find waits until Carol's copy arrives, while Dave's inbox must stay without it.
                Find(Carol + "/Inbox", subject);
                Assert.Empty(Items(Dave + "/Inbox").Where(m => m.Subject == subject));

                // At zero invites the button shows a notice of remaining invites instead of the
                // invite window.
                Assert.DoesNotContain("Sydetec Invite", Run("click btnMainInvite"));
                Assert.Contains("label: You have 0 invites remaining.", Run("dialogs"));
                Run("close");
            }
            finally
            {
                // Both the service's and the client's counts go back to their earlier values, as
                // does the help setting.
                EditState(s => s.Users.Single(x => x.Email == Alice).Invites = invites);
                ConfigHandler.SetInvitesRemaining(Alice, stored);
                ConfigHandler.SetDontShowInviteHelp(false);
            }
        }

        [Fact]
        public void BlackAndWhiteListRateTheNextMail()
        {
            // Bob's current lists are kept so finally can restore them after this test adds Alice.
            var lists = ReadState().Users.Single(u => u.Email == Bob);
            try
            {
                var first = Unique("Listed");
                var trusted = Send(Alice, Bob, first);
                WaitFor(() => trusted.Categories == "xx, Trusted");
                Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", first));
                // Blacklisting works on the sender of the selected mail and reports it in a
                // dialog.
                Assert.Contains("window opened: \"Sydetec\"", Run("click btnBlackList"));
                Assert.Contains("Blacklisted... " + Alice, Run("dialogs"));
                Assert.Contains(Alice, ReadState().Users.Single(u => u.Email == Bob).Black);
                var black = Unique("After black");
                Run("compose " + Alice + " " + Bob + " \"" + black + "\" hello");
                Run("send");
                Run("receive");
                // Mail rated Untrusted lands in the top-level Untrusted folder.
                var untrusted = Find("Untrusted", black);
                // StartsWith is used because more categories may follow the rating.
                WaitFor(() => Header(untrusted, "X-OM-Reputation") == "Untrusted" && untrusted.Categories.StartsWith("xx, Untrusted"));

                Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", first));
                Run("click btnWhiteList");
                Assert.Contains("Whitelisted... " + Alice, Run("dialogs"));
                // After whitelisting, the next mail from Alice is rated Trusted again.
                var white = Send(Alice, Bob, Unique("After white"));
                WaitFor(() => white.Categories == "xx, Trusted");
            }
            finally
            {
                // Bob's lists are restored to the values captured before the test.
                EditState(s => { var u = s.Users.Single(x => x.Email == Bob); u.Black = lists.Black; u.White = lists.White; });
            }
        }

        [Fact]
        public void CountryNamesWhereALabelledMailCameFrom()
        {
            var subject = Unique("Hallo");
            // The file is named after the unique subject, with spaces replaced.
            var eml = Path.Combine(svc.Root, subject.Replace(' ', '-') + ".eml");
            // The test expects the service to place this X-Originating-IP in DE, which is then
            // written to the X-OM-Country header.
            File.WriteAllText(eml, "From: Carol <" + Carol + ">\r\nTo: " + Bob + "\r\nSubject: " + subject + "\r\nMessage-ID: <"
                + Guid.NewGuid().ToString("N") + "@elsewhere.example>\r\nX-Originating-IP: [203.0.113.7]\r\n\r\nHallo Bob\r\n");
            Run("deliver " + Bob + " " + eml);
            Run("receive");
            var mail = Find(Bob + "/Inbox", subject);
            WaitFor(() => Header(mail, "X-OM-Country") == "DE");
            Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", subject));
            Run("click btnCountry");
            // The dialog expands the two-letter code into the country name.
            Assert.Contains("text: This email originated in: Germany", Run("dialogs"));
            Run("press OK");

            var other = Send(Alice, Bob, Unique("Unknown origin"));
            WaitFor(() => other.Categories == "xx, Trusted");
            Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", other.Subject));
            Run("click btnCountry");
            // Mail between profile accounts carries the country "xx", which the dialog reports as
            // unknown.
            Assert.Contains("text: Invalid or unknown country code.", Run("dialogs"));
            Run("press OK");
        }

        [Fact]
        public void UntrustedMailAsksBeforeOpening()
        {
            var action = ConfigHandler.UntrustedAction;
            // With NoAction, untrusted mail stays in Bob's inbox, where the test opens it.
            ConfigHandler.UntrustedAction = AuthenticateSenderEnum.NoAction;
            try
            {
                var mail = Send(Erin, Bob, Unique("From Erin"));
                WaitFor(() => mail.Categories == "xx, Untrusted");
                // Opening untrusted mail asks first; answering No cancels the open, and each later
                // attempt asks again.
                Assert.Contains("window opened: \"Sydetec Warning\" (modal)", Open(Bob + "/Inbox", mail.Subject));
                Assert.Contains("cancelled", Run("press No"));
                Open(Bob + "/Inbox", mail.Subject);
                Assert.Contains("cancelled", Run("press No"));
                Open(Bob + "/Inbox", mail.Subject);
                // Yes opens the mail with the add-in's form region and its invite hint.
                Assert.Contains("form regions: MailViewRegion", Run("press Yes"));
                Assert.Contains("label: Trust this sender? Invite them to Sydetec using the button above.", Run("dialogs"));
                Run("close");

                // A category of the user's own is not the Trusted label, whatever its name holds.
                mail.Categories += ", Trusted partners";
                // Adding "Trusted partners" must not count as the Trusted label, so the warning
                // still appears.
                Assert.Contains("window opened: \"Sydetec Warning\" (modal)", Open(Bob + "/Inbox", mail.Subject));
                Assert.Contains("cancelled", Run("press No"));
            }
            finally
            {
                ConfigHandler.UntrustedAction = action;
            }
        }

        [Fact]
        public void UnverifiedMailWarnsUntilToldNotTo_AndItsSenderCanBeInvited()
        {
            // With the service stopped, Dave's mail stays Awaiting and counts as unverified.
            svc.Stop();
            try
            {
                var mail = Send(Dave, Bob, Unique("From Dave"));
                WaitFor(() => mail.Categories == "Awaiting");
                Assert.Contains("Sydetec Warning", Open(Bob + "/Inbox", mail.Subject));
                Run("set chkDontAsk true");
                Run("press Yes");
                // Ticking "don't ask" before answering Yes turns the unverified-mail warning off
                // in the settings.
                Assert.False(ConfigHandler.GetEmailWarn());
                Assert.Contains("btnSendInvite button \"Invite someone to Sydetec\" [inspector] visible", Run("ribbon"));
                Run("click btnSendInvite");
                Run("press OK");
                Assert.Equal(Dave, Draft().To);
                // The invite draft opened from the inspector is addressed to the mail's sender and
                // carries the x-om-invite header.
                Assert.Equal("true", Header(Draft(), "x-om-invite"));
                Run("close");
                // The first close ends the invite draft and the second the mail itself.
                Run("close");
                // With the warning off, reopening goes straight to the mail.
                Assert.Contains("opened \"" + mail.Subject + "\"", Open(Bob + "/Inbox", mail.Subject));
                Run("close");
            }
            finally
            {
                svc.Start();
                // The warning is switched back on, since this test turned it off.
                ConfigHandler.SetEmailWarn(true);
            }
        }

        [Fact]
        public void ANewerVersionOnTheServiceShowsTheUpdateForm()
        {
            // An advertised version equal to the running one shows nothing; a higher one brings up
            // the update form with the download address handed to the service.
            Assert.Contains("no dialogs", StartAnother("1.0.0.0"));
            Assert.Contains("http://register.sydetec.example/v2/", StartAnother("1.0.1"));
        }

        /// <summary>Starts a second OutlookHost on Alice's settings while the service offers the given version.</summary>
        private string StartAnother(string version)
        {
            // Each version gets its own working directory, so the two runs do not share files.
            var dir = Path.Combine(svc.Root, "child-" + version);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The copy waits until this host has written at least one entry under its registry
            // key.
            WaitFor(() => Directory.GetDirectories(Path.Combine(home, ".mono/registry/CurrentUser/software/oathmail")).Length > 0);
            foreach (var f in Directory.GetFiles(Path.Combine(home, ".mono"), "*", SearchOption.AllDirectories))
            {
                // Each registry file keeps its path relative to HOME, rebuilt under the child's
                // home directory.
                var to = Path.Combine(dir, "home", f.Substring(home.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            File.WriteAllText(Path.Combine(dir, "profile.txt"), Alice + " pop3 Alice\n");
            // The script waits 3 s so the startup dialogs can appear, lists them, and quits.
            File.WriteAllText(Path.Combine(dir, "script.txt"), "wait 3\ndialogs\nquit\n");
            // The service advertises the given version and download address for the length of the
            // child run.
            svc.SetClientInfo(version, "register.sydetec.example/v2/");
            try
            {
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(ServiceFixture.Bin, "OutlookHost.exe") + "\" profile.txt drop script.txt")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // HOME points at the copied tree, so the child reads its own copy of the registry
                // rather than this host's.
                psi.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
                using (var p = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit, so a full pipe buffer
                    // cannot stall the child.
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            finally
            {
                // The service goes back to advertising the default version and address for later
                // tests.
                svc.SetClientInfo("1.0.0.0", "register.sydetec.example/download/");
            }
        }

        [Fact]
        public void FolderInfoAndContextType()
        {
            var mail = Send(Alice, Bob, Unique("Info"));
            WaitFor(() => mail.Categories == "xx, Trusted");
            Run("select " + Bob + "/Inbox " + Index(Bob + "/Inbox", mail.Subject));
            Run("click btnFolderInfo");
            // The dialog lists the folder name, its backslash path in the store, the mail's
            // categories, then the account.
            Assert.Contains("text: Inbox\n\\\\" + Bob + "\\Inbox\nxx, Trusted\n" + Bob, Run("dialogs"));
            Run("press OK");
            Run("click btnContextType");
            Assert.Contains("text: Context=Selection\n" + mail.Subject + "\n", Run("dialogs"));
            Run("press OK");
        }
    }
}
