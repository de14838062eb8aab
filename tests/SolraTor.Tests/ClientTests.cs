/*
 * Exercises the client library directly against the running service: auth keys and ratings, black
 * and white lists, encryption, signatures, invites, and the error path with the service stopped.
 * Known registers three users once and caches them for the tests that only read their state. Tests
 * that change a user's lists or invites register fresh addresses instead. Verify wraps VerifyKey
 * with a fresh timestamp and fails on any transport error, so each test deals only with the
 * rating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OathMail.Client;
using Xunit;

namespace SolraTor.Tests
{
    /// <summary>The OathMail client against the service stand-in.</summary>
    [Collection("Service")]
    public class ClientTests
    {
        /// <summary>
        /// Static, so one registration serves every test instance, since xUnit creates a new
        /// instance per test.
        /// </summary>
        private static string[] known;
        private readonly ServiceFixture svc;
        private readonly OMPClient client = new OMPClient();

        public ClientTests(ServiceFixture svc)
        {
            this.svc = svc;
        }

        private static string Address(string name)
        {
            // A random six-hex-digit suffix gives each call an address the service has not seen.
            return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.test";
        }

        /// <summary>Three registered users shared by the tests that change no state of theirs.</summary>
        private string[] Known()
        {
            // Registers on first use only; later calls return the cached addresses.
            return known ?? (known = new[] { "a", "b", "c" }.Select(n => svc.Register(Address(n)).Email).ToArray());
        }

        private VerifyKeyResponse Verify(string account, string sender, string key, string ip = "10.1.2.3")
        {
            // Tracking id and subject are fixed; only the timestamp changes from call to call.
            var r = client.VerifyKey(account, sender, key, "track-1", OMAuth.GetNewTimestamp().ToString(), "Hello", ip);
            Assert.Equal(VerifyKeyResponseError.NoError, r.Error);
            return r;
        }

        [Fact]
        public void AuthKeyFromServiceVerifiesTrusted()
        {
            string a = Known()[0], b = Known()[1];
            var key = client.GetAuthKey(a);

            // The test expects this address to map to DE, while a private 10.x address gets "xx".
            var ok = Verify(b, a, key, "203.0.113.9");
            Assert.True(ok.Authenticated);
            Assert.Equal("Trusted", ok.ToString());
            Assert.Equal("DE", ok.Country);
            Assert.Equal("xx", Verify(b, a, key, "10.0.0.1").Country);
            Assert.Equal(SenderRatingEnum.Untrusted, Verify(b, a, "made-up-key").SenderRating);
            Assert.Equal(SenderRatingEnum.Untrusted, Verify(b, a, "notexist").SenderRating);
            // A sender the service does not know is rated UNKNOWN even with a valid key.
            Assert.Equal(SenderRatingEnum.UNKNOWN, Verify(b, Address("stranger"), key).SenderRating);
            // An unregistered address gets no auth key at all.
            Assert.Null(client.GetAuthKey(Address("stranger")));
        }

        [Fact]
        public void BlackAndWhiteListChangeRating()
        {
            // Fresh users are registered because this test changes their lists.
            string a = svc.Register(Address("a")).Email, b = svc.Register(Address("b")).Email;
            var key = client.GetAuthKey(a);

            Assert.Equal(VerifyKeyResponseError.NoError, client.BlackListSender(b, a).Error);
            Assert.Equal(SenderRatingEnum.Untrusted, Verify(b, a, key).SenderRating);
            Assert.Equal(VerifyKeyResponseError.NoError, client.WhiteListSender(b, a).Error);
            // A whitelisted sender is rated Trusted even with a made-up key.
            Assert.Equal(SenderRatingEnum.Trusted, Verify(b, a, "made-up-key").SenderRating);
            // The lists apply in one direction only: b's list does not change how a rates b.
            Assert.Equal(SenderRatingEnum.Untrusted, Verify(a, b, "made-up-key").SenderRating);
        }

        [Fact]
        public void EncryptedForRecipientDecryptsOnlyWithItsKey()
        {
            string a = Known()[0], b = Known()[1], c = Known()[2];
            // The bytes include 0 and 255, so the attachment round-trip covers the ends of the
            // byte range.
            var att = new AttachmentStorage { DisplayName = "report.bin", Bytes = new byte[] { 0, 1, 2, 250, 255 } };
            EmailStorage sent;
            string mailPath, copy;

            // Encrypts from a to b with format 2, returning the .omf path and a readable copy of
            // the mail.
            var path = client.EncryptMessage("Secret", a, b, "<p>Hello B</p>", 2, new List<AttachmentStorage> { att }, out sent, out mailPath);
            Assert.EndsWith(".enc.omf", path);
            var bytes = File.ReadAllBytes(path);
            // The body must not show up in plain text inside the encrypted file.
            Assert.DoesNotContain("Hello B", System.Text.Encoding.UTF8.GetString(bytes));
            // mailPath is relative to the temp directory.
            Assert.Equal("<p>Hello B</p>", EmailStorage.Read(Path.Combine(Path.GetTempPath(), mailPath)).Body);

            var got = client.DecryptMessage(b, b, bytes, out copy);
            Assert.Equal("<p>Hello B</p>", got.Body);
            Assert.Equal(2, got.Format);
            Assert.Equal("report.bin", got.Attachments.Single().DisplayName);
            Assert.Equal(att.Bytes, got.Attachments.Single().Bytes);
            Assert.Equal(got.Body, EmailStorage.Read(Path.Combine(Path.GetTempPath(), copy)).Body);
            // A user other than the recipient gets null back.
            Assert.Null(client.DecryptMessage(c, c, bytes, out copy));
        }

        [Fact]
        public void SignatureVerifiesForItsBodyOnly()
        {
            string a = Known()[0], b = Known()[1];
            string mailPath, copy;

            // Signs with CRLF line endings and a trailing newline.
            var path = client.SignMessage("Signed", b, a, a, "Line one\r\nLine two\r\n", out mailPath);
            Assert.EndsWith(".sig.omf", path);
            var sig = File.ReadAllBytes(path);
            // The test expects LF endings without the trailing newline to verify, while a changed
            // word or a different sender fails.
            Assert.True(client.VerifySignedMessage(b, a, "Line one\nLine two", sig, out copy));
            Assert.False(client.VerifySignedMessage(b, a, "Line one\nLine 2", sig, out copy));
            Assert.False(client.VerifySignedMessage(b, b, "Line one\nLine two", sig, out copy));
        }

        [Fact]
        public void InvitesCountDownToOutOfInvites()
        {
            var a = svc.Register(Address("a")).Email;
            var first = client.GetInvite(a, "x@example.test");
            Assert.Equal(VerifyKeyResponseError.NoError, first.Error);
            // The invite text carries the %%n token.
            Assert.Contains("%%n", first.InviteText);
            // Each further invite lowers Remaining by one, down to zero.
            for (int left = first.Remaining; left > 0; left--)
                Assert.Equal(left - 1, client.GetInvite(a, "x@example.test").Remaining);
            // Once Remaining reaches zero, the next request fails with OutOfInvites.
            Assert.Equal(VerifyKeyResponseError.OutOfInvites, client.GetInvite(a, "x@example.test").Error);
        }

        [Fact]
        public void ServiceDownGivesError()
        {
            string a = Known()[0], b = Known()[1];
            svc.Stop();
            try
            {
                var r = client.VerifyKey(b, a, "key", "t", "0", "s", "10.0.0.1", true);
                Assert.NotEqual(VerifyKeyResponseError.NoError, r.Error);
                // With the service stopped, the call returns an error code and text instead of a
                // rating.
                Assert.False(string.IsNullOrEmpty(r.ErrorText));
            }
            finally
            {
                svc.Start();
            }
            // After the restart, the same kind of call answers again, rating a made-up key
            // Untrusted.
            Assert.Equal(SenderRatingEnum.Untrusted, Verify(b, a, "key").SenderRating);
        }
    }
}
