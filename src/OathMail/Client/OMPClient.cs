using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OathMail.Client.Config;

namespace OathMail.Client
{
    /// <summary>
    /// The OathMail service's client. Service calls are JSON POSTs to ConfigHandler.ServerUrl +
    /// operation name; a call that fails gives a response with an Error other than NoError.
    /// Encryption and signing happen here with the users' RSA keys from the service.
    /// </summary>
    public class OMPClient
    {
        private readonly string account;

        public OMPClient()
        {
        }

        /// <summary>A client acting for the given account.</summary>
        public OMPClient(string email)
        {
            account = email;
        }

        /// <summary>Rates the sender of a mail that reached the account email.</summary>
        public VerifyKeyResponse VerifyKey(string email, string sender, string authKey, string trackingId, string timestamp, string subject, string ip, bool moreQueued = false)
        {
            return Call<VerifyKeyResponse>("VerifyKey", new OMRequest { Email = email, Sender = sender, AuthKey = authKey, TrackingId = trackingId, Timestamp = timestamp, Subject = subject, Ip = ip, MoreQueued = moreQueued });
        }

        /// <summary>A new auth key for mail sent by email; null when the service gives none.</summary>
        public string GetAuthKey(string email)
        {
            return Text("GetAuthKey", email);
        }

        public string GetFooterMessage(string email)
        {
            return Text("GetFooterMessage", email);
        }

        /// <summary>The notice that replaces the body of an encrypted mail.</summary>
        public string GetEncryptedMessage(string email)
        {
            return Text("GetEncryptedMessage", email);
        }

        public GetInviteResponse GetInvite(string sender, string invitee)
        {
            return Call<GetInviteResponse>("GetInvite", new OMRequest { Email = sender, Recipient = invitee });
        }

        public Storage.MessageRecipientResponse MessageRecipient(string subject, string email, string messageId, string rcpt)
        {
            return Call<Storage.MessageRecipientResponse>("MessageRecipient", new OMRequest { Subject = subject, Email = email, MessageId = messageId, Recipient = rcpt });
        }

        public BlackListSenderResponse BlackListSender(string yourEmail, string senderEmail)
        {
            return Call<BlackListSenderResponse>("BlackListSender", new OMRequest { Email = yourEmail, Sender = senderEmail });
        }

        public WhiteListSenderResponse WhiteListSender(string yourEmail, string senderEmail)
        {
            return Call<WhiteListSenderResponse>("WhiteListSender", new OMRequest { Email = yourEmail, Sender = senderEmail });
        }

        public ClientInfoResponse ClientInfo(string email, string platform)
        {
            return Call<ClientInfoResponse>("ClientInfo", new OMRequest { Email = email, Platform = platform });
        }

        /// <summary>Writes user's public key to &lt;AppTempFolderPath&gt;/&lt;user&gt;_public.bpg.</summary>
        public bool DownloadPublicKeys(string accountName, string user)
        {
            return Key(user, false, accountName) != null;
        }

        /// <summary>
        /// Keeps the plain mail in a temp file (mailPath, relative to the temp folder) and returns the
        /// path of a *.enc.omf file with the mail encrypted for recipient; null on failure.
        /// </summary>
        public string EncryptMessage(string subject, string sender, string recipient, string body, int format, List<AttachmentStorage> atts, out EmailStorage encryptedStorage, out string mailPath)
        {
            encryptedStorage = null;
            mailPath = null;
            try
            {
                var key = Key(recipient, false, sender);
                if (key == null) return null;
                var es = new EmailStorage { Body = body, Format = format, Attachments = atts ?? new List<AttachmentStorage>() };
                var plain = es.ToBytes();
                using (var rsa = Rsa(key))
                using (var aes = Aes.Create())
                {
                    var data = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                    var path = NewFile(".enc.omf");
                    using (var w = new BinaryWriter(File.Create(path)))
                    {
                        foreach (var part in new[] { rsa.Encrypt(aes.Key, true), aes.IV, data })
                        {
                            w.Write(part.Length);
                            w.Write(part);
                        }
                    }
                    mailPath = Keep(plain, ".omf");
                    encryptedStorage = es;
                    return path;
                }
            }
            catch (Exception ex)
            {
                NSDK.SafeLog.I.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Decrypts an *.enc.omf file's bytes with the secret key of the account email; null on
        /// failure. intermediateFile is the decrypted copy's name relative to the temp folder.
        /// </summary>
        public EmailStorage DecryptMessage(string email, string email2, byte[] encrypted, out string intermediateFile)
        {
            intermediateFile = "";
            try
            {
                var key = Key(email, true, email);
                if (key == null || encrypted == null) return null;
                var parts = new byte[3][];
                using (var r = new BinaryReader(new MemoryStream(encrypted)))
                    for (int i = 0; i < 3; i++)
                        parts[i] = r.ReadBytes(r.ReadInt32());
                using (var rsa = Rsa(key))
                using (var aes = Aes.Create())
                {
                    aes.Key = rsa.Decrypt(parts[0], true);
                    aes.IV = parts[1];
                    var plain = aes.CreateDecryptor().TransformFinalBlock(parts[2], 0, parts[2].Length);
                    var es = EmailStorage.FromBytes(plain);
                    intermediateFile = Keep(plain, ".omf");
                    return es;
                }
            }
            catch (Exception ex)
            {
                NSDK.SafeLog.I.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the path of a *.sig.omf file holding signer's signature of body ("" on failure);
        /// mailPath is the signed text's copy, relative to the temp folder.
        /// </summary>
        public string SignMessage(string subject, string recipient, string sender, string signer, string body, out string mailPath)
        {
            mailPath = "";
            try
            {
                var key = Key(signer, true, signer);
                if (key == null) return "";
                var text = Encoding.UTF8.GetBytes(Normalize(body));
                using (var rsa = Rsa(key))
                using (var sha = SHA256.Create())
                {
                    var path = NewFile(".sig.omf");
                    File.WriteAllBytes(path, rsa.SignData(text, sha));
                    mailPath = Keep(text, ".sig.txt");
                    return path;
                }
            }
            catch (Exception ex)
            {
                NSDK.SafeLog.I.Error(ex);
                return "";
            }
        }

        /// <summary>Checks a *.sig.omf signature of body with senderEmail's public key.</summary>
        public bool VerifySignedMessage(string email, string senderEmail, string body, byte[] signature, out string path)
        {
            path = "";
            try
            {
                var key = Key(senderEmail, false, email);
                if (key == null || signature == null) return false;
                var text = Encoding.UTF8.GetBytes(Normalize(body));
                using (var rsa = Rsa(key))
                using (var sha = SHA256.Create())
                {
                    if (!rsa.VerifyData(text, sha, signature)) return false;
                    path = Keep(text, ".sig.txt");
                    return true;
                }
            }
            catch (Exception ex)
            {
                NSDK.SafeLog.I.Error(ex);
                return false;
            }
        }

        /// <summary>Line ends as LF, no trailing blanks on lines or at the end: what survives a mail transport.</summary>
        private static string Normalize(string body)
        {
            return Regex.Replace((body ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), "[ \t]+\n", "\n").TrimEnd();
        }

        private static RSACryptoServiceProvider Rsa(string xml)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xml);
            return rsa;
        }

        /// <summary>
        /// A user's public or (with the owner's token and secret) secret key from the service, cached
        /// in AppTempFolderPath; the cached copy serves only while the service cannot be reached.
        /// </summary>
        private string Key(string user, bool secret, string actor)
        {
            var file = Path.Combine(ConfigHandler.AppTempFolderPath, (user ?? "").Trim() + (secret ? "_secret.bpg" : "_public.bpg"));
            var r = Call<TextResponse>(secret ? "GetSecretKey" : "GetPublicKey", new OMRequest { Email = actor, User = user });
            if (r.Error == VerifyKeyResponseError.NoError && !string.IsNullOrEmpty(r.Text))
            {
                Directory.CreateDirectory(ConfigHandler.AppTempFolderPath);
                File.WriteAllText(file, r.Text);
                return r.Text;
            }
            return r.Error == VerifyKeyResponseError.ServerUnavailable && File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static string NewFile(string extension)
        {
            Directory.CreateDirectory(ConfigHandler.AppTempFolderPath);
            return Path.Combine(ConfigHandler.AppTempFolderPath, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>Writes data to a new temp file and gives its name relative to the temp folder.</summary>
        private static string Keep(byte[] data, string extension)
        {
            var path = NewFile(extension);
            File.WriteAllBytes(path, data);
            var temp = Path.GetTempPath();
            return path.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ? path.Substring(temp.Length).TrimStart(Path.DirectorySeparatorChar) : path;
        }

        private string Text(string op, string email)
        {
            var r = Call<TextResponse>(op, new OMRequest { Email = email });
            return r.Error == VerifyKeyResponseError.NoError ? r.Text : null;
        }

        /// <summary>
        /// POSTs the request for the acting account (req.Email, else this client's account) with that
        /// account's token and secret.
        /// </summary>
        private T Call<T>(string op, OMRequest req) where T : OMResponse, new()
        {
            try
            {
                if (string.IsNullOrEmpty(req.Email)) req.Email = account;
                if (!string.IsNullOrEmpty(req.Email))
                {
                    req.AccessToken = ConfigHandler.GetAccessToken(req.Email);
                    req.AccessSecret = ConfigHandler.GetAccessSecret(req.Email);
                    if (!string.IsNullOrEmpty(req.AccessToken)) ConfigHandler.LastOMAccountUsed = req.Email;
                }
                var web = (HttpWebRequest)WebRequest.Create(ConfigHandler.ServerUrl.TrimEnd('/') + "/" + op);
                web.Method = "POST";
                web.ContentType = "application/json";
                web.Timeout = 30000;
                using (var s = web.GetRequestStream())
                    new DataContractJsonSerializer(typeof(OMRequest)).WriteObject(s, req);
                using (var resp = web.GetResponse())
                using (var s = resp.GetResponseStream())
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s) ?? throw new InvalidDataException("empty reply");
            }
            catch (Exception ex)
            {
                NSDK.SafeLog.I.Error(ex);
                return new T { Error = VerifyKeyResponseError.ServerUnavailable, ErrorText = ex.Message };
            }
        }
    }
}
