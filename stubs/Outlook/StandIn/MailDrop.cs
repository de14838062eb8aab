// Stand-in for Outlook's mail transport: Send writes .eml files into a mail-drop folder, Send/Receive reads them (MimeKit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using MimeKit;

namespace OutlookStandIn
{
    static class MailDrop
    {
        static readonly object receiving = new object();
        static readonly string[] Standard = { "From", "To", "Cc", "Bcc", "Subject", "Date", "Message-ID", "MIME-Version",
            "Content-Type", "Content-Transfer-Encoding", "Content-Disposition" };

        internal static string Send(StandInMailItem item, StandInAccount from, string drop)
        {
            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress(from.DisplayName, from.SmtpAddress));
            var to = item.recipients.Snapshot();
            // Every recipient whose type is not 2 goes into the To header, so a Bcc recipient
            // (type 3) is written to To here and can be seen by the others, while Outlook leaves
            // Bcc addresses out of the headers it sends.
            foreach (var r in to)
                (r.Type == 2 ? msg.Cc : msg.To).Add(new MailboxAddress(r.Name == r.Address ? null : r.Name, r.Address));
            msg.Subject = item.Subject ?? "";
            msg.Date = DateTimeOffset.Now;
            msg.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(from.SmtpAddress.Substring(from.SmtpAddress.IndexOf('@') + 1));
            msg.Headers.Add("X-Mailer", "Microsoft Outlook 14.0");
            foreach (var p in item.Properties.Where(p => p.Key.StartsWith(StandInMailItem.HeaderSet, StringComparison.OrdinalIgnoreCase)))
            {
                string name = p.Key.Substring(StandInMailItem.HeaderSet.Length);
                if (!Standard.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        msg.Headers.Add(name, Convert.ToString(p.Value));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            MimeEntity body = item.BodyFormat == OlBodyFormat.olFormatHTML ? new MultipartAlternative { Text("plain", item.Body), Text("html", item.HTMLBody) }
                : item.BodyFormat == OlBodyFormat.olFormatRichText ? Text("rtf", item.Rtf) : Text("plain", item.Body);
            var files = item.attachments.Snapshot();
            if (files.Count > 0)
            {
                var mixed = new Multipart("mixed") { body };
                foreach (var a in files)
                    mixed.Add(new MimePart(MimeTypes.GetMimeType(a.FileName))
                    {
                        Content = new MimeContent(new MemoryStream(a.Data)),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = a.FileName
                    });
                body = mixed;
            }
            msg.Body = body;
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            foreach (string address in to.Select(r => r.Address.ToLowerInvariant()).Distinct())
            {
                string dir = Path.Combine(drop, address), file = Path.Combine(dir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                msg.WriteTo(options, file + ".tmp");
                File.Move(file + ".tmp", file + ".eml");
            }
            return msg.MessageId;
        }

        static TextPart Text(string subtype, string text) => new TextPart(subtype) { Text = text };

        internal static void Receive(StandInNameSpace session)
        {
            var ids = new List<string>();
            lock (receiving)
            {
                foreach (var account in session.accounts.Snapshot())
                {
                    string dir = Path.Combine(session.app.DropFolder, account.SmtpAddress.ToLowerInvariant());
                    if (!Directory.Exists(dir))
                        continue;
                    foreach (string file in Directory.GetFiles(dir, "*.eml").OrderBy(File.GetLastWriteTimeUtc))
                    {
                        var item = Read(session, account, file);
                        File.Delete(file);
                        item.Place(account.store.Default(OlDefaultFolders.olFolderInbox));
                        ids.Add(item.EntryID);
                    }
                }
            }
            if (ids.Count > 0)
                session.app.OnNewMailEx(string.Join(",", ids));
        }

        static StandInMailItem Read(StandInNameSpace session, StandInAccount account, string file)
        {
            string raw = File.ReadAllText(file);
            int end = raw.IndexOf("\r\n\r\n");
            end = end >= 0 ? end : raw.IndexOf("\n\n");
            string headers = raw.Substring(0, end >= 0 ? end : raw.Length).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
            var msg = MimeMessage.Load(file);
            var item = new StandInMailItem(session.app) { Subject = msg.Subject ?? "" };
            item.Properties[StandInMailItem.Tag(0x007D001E)] = headers;
            if (msg.MessageId != null)
                item.Properties[StandInMailItem.Tag(0x1035001E)] = "<" + msg.MessageId + ">";
            foreach (var h in msg.Headers.Where(h => h.Field.StartsWith("X-", StringComparison.OrdinalIgnoreCase)))
                item.Properties[StandInMailItem.HeaderSet + h.Field] = h.Value.Trim();
            var from = msg.From.Mailboxes.FirstOrDefault();
            item.senderName = string.IsNullOrEmpty(from?.Name) ? from?.Address : from.Name;
            item.senderAddress = from?.Address;
            foreach (var m in msg.To.Mailboxes)
                item.recipients.Put(new StandInRecipient(session, string.IsNullOrEmpty(m.Name) ? m.Address : m.Name, m.Address, 1));
            foreach (var m in msg.Cc.Mailboxes)
                item.recipients.Put(new StandInRecipient(session, string.IsNullOrEmpty(m.Name) ? m.Address : m.Name, m.Address, 2));
            var rtf = msg.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment && p.ContentType.IsMimeType("text", "rtf"));
            if (msg.HtmlBody != null)
                item.HTMLBody = msg.HtmlBody;
            else if (rtf != null)
                item.RTFBody = System.Text.Encoding.ASCII.GetBytes(rtf.Text);
            else
                item.Body = msg.TextBody ?? "";
            foreach (var a in msg.Attachments.OfType<MimePart>())
            {
                var data = new MemoryStream();
                a.Content.DecodeTo(data);
                item.attachments.Put(new StandInAttachment(a.FileName ?? "attachment", null, data.ToArray()));
            }
            item.account = account;
            item.Sent = true;
            item.ReceivedTime = DateTime.Now;
            item.ReceivedByEntryID = session.Entry(account.DisplayName, account.SmtpAddress).ID;
            return item;
        }
    }
}
