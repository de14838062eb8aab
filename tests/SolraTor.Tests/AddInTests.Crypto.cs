using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using MimeKit;
using OathMail.Client.Config;
using OutlookStandIn;
using Xunit;

namespace SolraTor.Tests
{
    public partial class AddInTests
    {
        private const string Secret = "The secret body";

        /// <summary>Composes a mail (from Alice unless told) with notes.txt attached and clicks Send Encrypted (Signing first if asked).</summary>
        private string SendEncrypted(string to, string subject, bool signing = false, string html = null, string from = Alice, bool rtf = false)
        {
            var file = Path.Combine(svc.Root, "notes.txt");
            File.WriteAllText(file, "attached secret");
            Run("compose " + from + " " + to + " \"" + subject + "\" " + Secret);
            Run("attach " + file);
            // The body is set on the window the compose command just opened, before Send Encrypted
            // reads it.
            if (html != null) ((MailItem)host.App.OpenInspectors.Last().CurrentItem).HTMLBody = html;
            if (rtf) ((MailItem)host.App.OpenInspectors.Last().CurrentItem).BodyFormat = OlBodyFormat.olFormatRichText;
            // Signing is turned on before sending, so the mail goes out with a signature file.
            if (signing) Run("click tglSigning");
            return Run("click btnSendEncrypted");
        }

        /// <summary>Fetches the mail and waits until the add-in has labelled it.</summary>
        private StandInMailItem Arrived(string to, string subject)
        {
            Run("receive");
            var mail = Find(to + "/Inbox", subject);
            // A mail that never gets this label makes WaitFor time out instead of returning.
            WaitFor(() => mail.Categories == "xx, Trusted");
            return mail;
        }

        /// <summary>Takes the mail sent to an address out of the drop; null when there is none.</summary>
        private MimeMessage TakeDropped(string to, string subject)
        {
            // Directory.GetFiles throws when the address has no drop directory. An empty directory
            // gives null.
            foreach (var file in Directory.GetFiles(Path.Combine(svc.DropDir, to), "*.eml"))
            {
                var msg = MimeMessage.Load(file);
                if (msg.Subject != subject) continue;
                // The file is deleted so the same message cannot be taken twice.
                File.Delete(file);
                return msg;
            }
            return null;
        }

        private static string Names(MailItem mail)
        {
            return string.Join(", ", mail.Attachments.Cast<Attachment>().Select(a => a.DisplayName));
        }

        [Fact]
        public void SendEncryptedSendsTheNoticeWithEncryptedAndSignedFiles()
        {
            string subject = Unique("Encrypted");
            SendEncrypted(Bob, subject, true);
            var msg = TakeDropped(Bob, subject);
            Assert.True(ConfigHandler.IsBodyEncrypted(msg.TextBody));
            // The part after the first dot names the kind of file, so "x.enc.omf" gives "enc". The
            // encrypted file must come before the signature.
            Assert.Equal(new[] { "enc", "sig" }, msg.Attachments.Select(a => a.ContentDisposition.FileName.Split('.')[1]));
            Assert.NotEmpty(msg.Headers["X-om-authkey"]);
            Assert.EndsWith(Alice, msg.Headers["X-OM-Tracking-ID"]);
            Assert.Equal(Alice, msg.Headers["X-om-encrypted"]);
            Assert.EndsWith(".omf", msg.Headers["X-om-enc-path"]);

            // This sender has no account. The mail stays in its open window, which close reports,
            // and nothing reaches the drop.
            string orphan = Unique("No account");
            Run("compose nobody@nowhere.example " + Bob + " \"" + orphan + "\" Hello");
            Run("click btnSendEncrypted");
            Assert.Contains(orphan, Run("close"));
            Assert.Null(TakeDropped(Bob, orphan));
        }

        [Fact]
        public void SentCopyOfEncryptedMailIsReadable()
        {
            // Erin is set up after the add-in started.
            ConfigHandler.SetActive(Erin, true);
            try
            {
                string subject = Unique("Sent copy");
                SendEncrypted(Bob, subject, from: Erin);
                // Bob's copy is taken out of the drop so it is not left there for later tests.
                TakeDropped(Bob, subject);
                var sent = Find(Erin + "/Sent Items", subject);
                Assert.Equal(Secret, sent.Body);
                Assert.Equal("notes.txt", Names(sent));
                Assert.Equal("True", Header(sent, "X-om-decrypted"));
            }
            finally
            {
                ConfigHandler.SetActive(Erin, false);
            }
        }

        [Fact]
        public void EncryptedMailIsDecryptedOnArrival()
        {
            string subject = Unique("Decrypt on");
            SendEncrypted(Bob, subject);
            var mail = Arrived(Bob, subject);
            Assert.Equal(Secret, mail.Body);
            Assert.Equal("notes.txt", Names(mail));
            // On arrival X-om-encrypted names the recipient, whereas the mail as sent carried the
            // sender.
            Assert.Equal(Bob, Header(mail, "X-om-encrypted"));
            Assert.Equal("True", Header(mail, "X-om-decrypted"));

            // A rich text mail: its RTF body is encrypted, restored at Bob's and in Alice's Sent Items.
            string rich = Unique("Decrypt rich text");
            SendEncrypted(Bob, rich, rtf: true);
            var rtfMail = Arrived(Bob, rich);
            Assert.Equal(OlBodyFormat.olFormatRichText, rtfMail.BodyFormat);
            Assert.Equal(Secret, rtfMail.Body);
            Assert.Equal(Secret, Find(Alice + "/Sent Items", rich).Body);
        }

        [Fact]
        public void DecryptNowDecryptsMailReceivedWithDecryptOff()
        {
            bool decrypt = ConfigHandler.DoDecrypt;
            try
            {
                // The click flips the setting, so it is set on first. The click then always turns
                // decryption off.
                ConfigHandler.DoDecrypt = true;
                Run("click tglDecrypt");
                string subject = Unique("Decrypt off");
                SendEncrypted(Bob, subject);
                var mail = Arrived(Bob, subject);
                Assert.True(ConfigHandler.IsBodyEncrypted(mail.Body));
                Assert.Null(Header(mail, "X-om-decrypted"));

                Run("click tglDecrypt");
                // select takes a 1-based position in the folder, hence IndexOf plus one.
                Run("select " + Bob + "/Inbox " + (Array.IndexOf(Items(Bob + "/Inbox"), mail) + 1));
                Run("click btnDecryptNow");
                Assert.Equal(Secret, mail.Body);
                Assert.EndsWith("notes.txt", Names(mail));
                Assert.Equal("True", Header(mail, "X-om-decrypted"));
            }
            finally
            {
                ConfigHandler.DoDecrypt = decrypt;
            }
        }

        [Fact]
        public void ValidSignatureMarksMailSignedTamperedDoesNot()
        {
            string subject = Unique("Signed");
            // Carol among the recipients makes encryption fail, yet the mail still reaches Bob
            // signed.
            SendEncrypted(Carol + ";" + Bob, subject, true, "<html><body><p>The <b>signed</b> body</p></body></html>");
            Assert.Contains("Encryption of the email failed", Run("dialogs"));
            Run("press OK");
            var mail = Arrived(Bob, subject);
            Assert.Equal(Bob, Header(mail, "X-om-signed"));

            var sig = mail.Attachments.Cast<StandInAttachment>().Single(a => a.FileName.EndsWith(".sig.omf")).Data;
            var flipped = (byte[])sig.Clone();
            // Flipping the lowest bit of the first byte is enough to break the signature.
            flipped[0] ^= 1;
            // Both forgeries carry the real key from Alice's sent copy. They are therefore still
            // labelled Trusted, and only the signature check can tell them apart.
            var key = Header(Find(Alice + "/Sent Items", subject), "X-om-authkey");
            foreach (var forged in new[] { Tuple.Create("The signed body, changed", sig), Tuple.Create(mail.Body, flipped) })
            {
                // Each forgery gets its own subject so Arrived finds it. The same file is written
                // over on each round.
                var msg = new MimeMessage(new[] { new MailboxAddress("Alice", Alice) }, new[] { new MailboxAddress("Bob", Bob) }, Unique("Forged"), null);
                msg.Headers.Add("X-om-authkey", key);
                var builder = new BodyBuilder { TextBody = forged.Item1 };
                builder.Attachments.Add("forged.sig.omf", forged.Item2);
                msg.Body = builder.ToMessageBody();
                var file = Path.Combine(svc.Root, "forged.eml");
                msg.WriteTo(file);
                Run("deliver " + Bob + " " + file);
                Assert.Null(Header(Arrived(Bob, msg.Subject), "X-om-signed"));
            }
        }

        [Fact]
        public void EncryptFailuresLeaveMailUnsentOrEncrypted()
        {
            string cancelled = Unique("Cancelled");
            SendEncrypted(Carol, cancelled);
            // Cancel at the encryption prompt leaves the mail unsent in its window.
            Run("press Cancel");
            Assert.Contains(cancelled, Run("close"));
            Assert.Null(TakeDropped(Carol, cancelled));

            string subject = Unique("For Bob only");
            // Alice gets a copy encrypted for Bob only, so Decrypt Now must leave it encrypted.
            SendEncrypted(Bob + ";" + Alice, subject);
            TakeDropped(Bob, subject);
            var copy = Arrived(Alice, subject);
            Run("select " + Alice + "/Inbox " + (Array.IndexOf(Items(Alice + "/Inbox"), copy) + 1));
            Run("click btnDecryptNow");
            Assert.True(ConfigHandler.IsBodyEncrypted(copy.Body));
            Assert.EndsWith(".enc.omf", Names(copy));
            Assert.Null(Header(copy, "X-om-decrypted"));
        }

        [Fact]
        public void TogglesChangeSettingsAndSigningMarksTheDraft()
        {
            bool encrypt = ConfigHandler.DoEncrypt, decrypt = ConfigHandler.DoDecrypt;
            try
            {
                // All three are set off first, so each click turns its setting on whatever it was
                // before.
                ConfigHandler.DoEncrypt = ConfigHandler.DoDecrypt = ConfigHandler.DoLogging = false;
                Run("click tglEncrypt");
                Run("click tglDecrypt");
                Run("click tglLogging");
                Run("press OK");
                Assert.True(ConfigHandler.DoEncrypt && ConfigHandler.DoDecrypt && ConfigHandler.DoLogging);
                string ribbon = Run("ribbon");
                foreach (var name in new[] { "Encrypt", "Decrypt", "Logging" })
                    Assert.Contains("tgl" + name + " toggleButton \"" + name + "\" [explorer] visible enabled pressed", ribbon);

                ThisAddIn.InitLog();
                NSDK.Log.I.DebugOutputFlags = NSDK.Log.Output2.None;
                // The log file name holds the local date as yyyy-MM-dd.
                var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OathMail", "Log", "OMP_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                Assert.Contains("log started", File.ReadAllText(log));
                Run("click tglLogging");
                Run("press OK");
                Assert.False(ConfigHandler.DoLogging);

                Run("compose " + Alice + " " + Bob + " \"" + Unique("Draft") + "\" Hello");
                Run("click tglSigning");
                var draft = (MailItem)host.App.OpenInspectors.Last().CurrentItem;
                // The Signing toggle writes true or false into this header on the draft itself.
                Assert.Equal("true", Header(draft, "X-om-signon"));
                Assert.Contains("tglSigning toggleButton \"Signing\" [inspector] visible enabled pressed", Run("ribbon"));
                Run("click tglSigning");
                Assert.Equal("false", Header(draft, "X-om-signon"));
                Run("close");
            }
            finally
            {
                // Encrypt and decrypt are put back for the tests that follow.
                ConfigHandler.DoEncrypt = encrypt;
                ConfigHandler.DoDecrypt = decrypt;
            }
        }
    }
}
