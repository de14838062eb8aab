// Stand-in for the OathMail service and its registration pages (register.*): an HttpListener on
// http://127.0.0.1:<port>/ keeping its whole state in <data folder>/state.json and dropping
// confirmation mails as .eml files into <mail-drop folder>/<address>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OathMail.Client;
using OathMail.Client.Storage;

namespace OathMailServer
{
    [DataContract]
    public class User
    {
        [DataMember] public string Email, Salt, PassHash, Vercode, MailCode, Token, Secret, PublicKey, SecretKey;
        [DataMember] public int Vid, Invites;
        [DataMember] public bool Confirmed;
        [DataMember] public List<string> Keys = new List<string>(), Black = new List<string>(), White = new List<string>();
    }

    [DataContract]
    public class Recipient
    {
        [DataMember] public string Sender, MessageId, Rcpt, Subject;
        [DataMember] public long Time;
    }

    [DataContract]
    public class State
    {
        [DataMember] public int NextVid = 1000;
        [DataMember] public int InvitesPerUser = 5;
        [DataMember] public string LatestVersion = "1.0.0.0";
        [DataMember] public string DownloadUrl = "register.sydetec.example/download/";
        [DataMember] public string FooterText = "Sent by %%n with the Sydetec plug-in for OathMail.";
        [DataMember] public string EncryptedText = "This message was encrypted with OathMail.\r\nThe Sydetec plug-in for Outlook decrypts it for its recipient.";
        [DataMember] public string InviteText = "%%n invites you to OathMail, which tells you whether a mail really comes from its sender.\r\n\r\n%%m\r\n\r\nInstall the Sydetec plug-in for Outlook and create your account to join.";
        [DataMember] public List<User> Users = new List<User>();
        [DataMember] public List<Recipient> Recipients = new List<Recipient>();
    }

    /// <summary>The registration pages' JSON reply, as the dialogs read it.</summary>
    [DataContract]
    public class CredResult
    {
        [DataMember] public bool success;
        [DataMember] public string errorTxt, acctok, accsec, vc, vid;
    }

    public static class Program
    {
        static State st;
        static string statePath, drop;
        static DateTime stamp;
        static readonly List<Tuple<uint, uint, string>> countries = new List<Tuple<uint, uint, string>>();
        static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono OathMailServer.exe <port> <data folder> <mail-drop folder>");
                return 2;
            }
            Directory.CreateDirectory(args[1]);
            Directory.CreateDirectory(drop = args[2]);
            statePath = Path.Combine(args[1], "state.json");
            if (File.Exists(statePath)) Load();
            else
            {
                st = new State();
                Save();
            }
            foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "countries.txt")))
            {
                var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                uint a, b;
                if (p.Length == 3 && IPHelper.TryParse(p[0], out a) && IPHelper.TryParse(p[1], out b)) countries.Add(Tuple.Create(a, b, p[2]));
            }
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Console.WriteLine("OathMail service stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var ctx = http.GetContext();
                try
                {
                    Serve(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { ctx.Response.StatusCode = 500; } catch (Exception) { }
                }
                finally
                {
                    try { ctx.Response.Close(); } catch (Exception) { }
                }
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            var name = ctx.Request.Url.AbsolutePath.Trim('/');
            if (File.GetLastWriteTimeUtc(statePath) != stamp) Load();
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            object reply;
            if (name == "resetpassword.php")
            {
                Send(ctx, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><head><title>Sydetec password</title></head><body><h1>Reset your Sydetec password</h1><p>Write to the Sydetec support from the address of your account to have a new password set.</p></body></html>"));
                return;
            }
            if (name.EndsWith(".php")) reply = Page(name, ctx.Request.HttpMethod, Form(ctx.Request.Url.Query.TrimStart('?') + "&" + body));
            else
            {
                OMRequest q = null;
                try
                {
                    q = (OMRequest)new DataContractJsonSerializer(typeof(OMRequest)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(body)));
                }
                catch (Exception) { }
                reply = Operation(name, q);
            }
            if (reply == null)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var ms = new MemoryStream();
            new DataContractJsonSerializer(reply.GetType()).WriteObject(ms, reply);
            Send(ctx, "application/json; charset=utf-8", ms.ToArray());
        }

        static CredResult Page(string name, string method, Dictionary<string, string> f)
        {
            var r = new CredResult();
            User u;
            switch (name)
            {
                case "olrsvp.php":
                    if (method == "GET")
                    {
                        var em = Norm(F(f, "em"));
                        if (!Regex.IsMatch(em, @"^[^@\s/\\]+@[^@\s/\\]+$")) return Fail(r, "invalid email");
                        u = Find(em);
                        if (u != null && u.Confirmed) return Fail(r, "already registered");
                        if (u == null) st.Users.Add(u = new User { Email = em });
                        u.Vid = ++st.NextVid;
                        u.Vercode = Code(8);
                        u.MailCode = null;
                        Save();
                        r.vid = u.Vid.ToString();
                        r.vc = u.Vercode;
                        break;
                    }
                    u = ByVid(F(f, "vid"));
                    if (u == null || u.Confirmed || u.Vercode != F(f, "vercode")) return Fail(r, "invalid verification code");
                    var pw = F(f, "password");
                    if (pw.Length == 0) return Fail(r, "password required");
                    if (pw != F(f, "passconf")) return Fail(r, "passwords do not match");
                    u.Salt = Code(16);
                    u.PassHash = Hash(u.Salt, pw);
                    u.MailCode = Code(12);
                    Save();
                    DropConfirmation(u);
                    break;
                case "olarrive.php":
                    u = ByVid(F(f, "vid"));
                    if (u == null || u.MailCode == null || u.MailCode != F(f, "vercode")) return Fail(r, "invalid verification code");
                    if (!u.Confirmed)
                    {
                        using (var rsa = new RSACryptoServiceProvider(2048))
                        {
                            u.PublicKey = rsa.ToXmlString(false);
                            u.SecretKey = rsa.ToXmlString(true);
                        }
                        u.Token = Code(32);
                        u.Secret = Code(32);
                        u.Invites = st.InvitesPerUser;
                        u.Confirmed = true;
                        Save();
                    }
                    break;
                case "getcreds.php":
                    u = Find(F(f, "username"));
                    if (u == null || !u.Confirmed) return Fail(r, "invalid username");
                    if (u.PassHash != Hash(u.Salt, F(f, "pass"))) return Fail(r, "invalid password");
                    r.acctok = u.Token;
                    r.accsec = u.Secret;
                    break;
                default:
                    return null;
            }
            r.success = true;
            return r;
        }

        static OMResponse Operation(string op, OMRequest q)
        {
            var me = q == null ? null : Find(q.Email);
            var authed = me != null && me.Confirmed && !Blank(q.AccessToken) && q.AccessToken == me.Token && q.AccessSecret == me.Secret;
            switch (op)
            {
                case "VerifyKey":
                {
                    var r = new VerifyKeyResponse();
                    if (q == null || Blank(q.Email) || Blank(q.Sender)) return Bad(r);
                    var s = Find(q.Sender);
                    var from = Norm(q.Sender);
                    r.Authenticated = s != null && s.Confirmed && !Blank(q.AuthKey) && s.Keys.Contains(q.AuthKey.Trim());
                    r.SenderRating = me != null && me.White.Contains(from) ? SenderRatingEnum.Trusted
                        : me != null && me.Black.Contains(from) ? SenderRatingEnum.Untrusted
                        : s == null || !s.Confirmed ? SenderRatingEnum.UNKNOWN
                        : r.Authenticated ? SenderRatingEnum.Trusted : SenderRatingEnum.Untrusted;
                    r.Trusted = r.SenderRating == SenderRatingEnum.Trusted;
                    r.Country = Country(q.Ip);
                    return r;
                }
                case "GetAuthKey":
                {
                    var r = new TextResponse();
                    if (q == null || Blank(q.Email)) return Bad(r);
                    if (!authed) return Deny(r);
                    r.Text = Code(24);
                    me.Keys.Add(r.Text);
                    if (me.Keys.Count > 20) me.Keys.RemoveAt(0);
                    Save();
                    return r;
                }
                case "GetFooterMessage":
                case "GetEncryptedMessage":
                {
                    var r = new TextResponse();
                    if (q == null) return Bad(r);
                    r.Text = (op == "GetFooterMessage" ? st.FooterText : st.EncryptedText).Replace("%%n", q.Email ?? "");
                    return r;
                }
                case "GetInvite":
                {
                    var r = new GetInviteResponse();
                    if (q == null || Blank(q.Email) || Blank(q.Recipient)) return Bad(r);
                    if (!authed) return Deny(r);
                    if (me.Invites <= 0) return Err(r, VerifyKeyResponseError.OutOfInvites, "out of invites");
                    r.Remaining = --me.Invites;
                    r.InviteText = st.InviteText;
                    Save();
                    return r;
                }
                case "BlackListSender":
                case "WhiteListSender":
                {
                    var black = op == "BlackListSender";
                    OMResponse r = black ? (OMResponse)new BlackListSenderResponse() : new WhiteListSenderResponse();
                    if (q == null || Blank(q.Email) || Blank(q.Sender)) return Bad(r);
                    if (!authed) return Deny(r);
                    var from = Norm(q.Sender);
                    (black ? me.White : me.Black).Remove(from);
                    var list = black ? me.Black : me.White;
                    if (!list.Contains(from)) list.Add(from);
                    Save();
                    return r;
                }
                case "MessageRecipient":
                {
                    var r = new MessageRecipientResponse();
                    if (q == null || Blank(q.Email) || Blank(q.Recipient)) return Bad(r);
                    if (!authed) return Deny(r);
                    st.Recipients.Add(new Recipient { Sender = me.Email, MessageId = q.MessageId, Rcpt = Norm(q.Recipient), Subject = q.Subject, Time = DateTime.UtcNow.Ticks });
                    Save();
                    return r;
                }
                case "ClientInfo":
                {
                    var r = new ClientInfoResponse();
                    if (q == null) return Bad(r);
                    r.LatestVersion = st.LatestVersion;
                    r.Url = st.DownloadUrl;
                    return r;
                }
                case "GetPublicKey":
                {
                    var r = new TextResponse();
                    if (q == null || Blank(q.User)) return Bad(r);
                    var u = Find(q.User);
                    if (u == null || !u.Confirmed) return Err(r, VerifyKeyResponseError.NotRegistered, "not registered");
                    r.Text = u.PublicKey;
                    return r;
                }
                case "GetSecretKey":
                {
                    var r = new TextResponse();
                    if (q == null || Blank(q.Email)) return Bad(r);
                    if (!authed) return Deny(r);
                    r.Text = me.SecretKey;
                    return r;
                }
            }
            return null;
        }

        static void DropConfirmation(User u)
        {
            var dir = Path.Combine(drop, u.Email);
            Directory.CreateDirectory(dir);
            var text = "From: Sydetec Registration <register@oathmail.example>\r\nTo: <" + u.Email + ">\r\nSubject: Confirm your Sydetec account\r\n" +
                "Date: " + DateTime.UtcNow.ToString("r") + "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@oathmail.example>\r\n" +
                "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\nX-OM-Vercode: " + u.MailCode + "\r\nX-OM-VercodeId: " + u.Vid + "\r\n\r\n" +
                "Welcome to Sydetec.\r\nThe Sydetec plug-in finishes setting up " + u.Email + " when this mail arrives in Outlook.\r\n";
            var tmp = Path.Combine(dir, DateTime.UtcNow.Ticks + "-" + u.Vid + ".tmp");
            File.WriteAllText(tmp, text);
            File.Move(tmp, Path.ChangeExtension(tmp, ".eml"));
        }

        static string Country(string ip)
        {
            uint v;
            if (IPHelper.TryParse(ip, out v))
                foreach (var c in countries)
                    if (v >= c.Item1 && v <= c.Item2) return c.Item3;
            return "xx";
        }

        static Dictionary<string, string> Form(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in s.Split('&'))
            {
                var i = pair.IndexOf('=');
                if (i > 0) d[Unescape(pair.Substring(0, i))] = Unescape(pair.Substring(i + 1));
            }
            return d;
        }

        static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        static string F(Dictionary<string, string> f, string key)
        {
            string v;
            return f.TryGetValue(key, out v) ? v : "";
        }

        static User Find(string email)
        {
            var e = Norm(email);
            return st.Users.Find(u => u.Email == e);
        }

        static User ByVid(string vid)
        {
            int v;
            return int.TryParse(vid, out v) ? st.Users.Find(u => u.Vid == v) : null;
        }

        static string Norm(string email)
        {
            return (email ?? "").Trim().ToLowerInvariant();
        }

        static bool Blank(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        static string Code(int n)
        {
            var b = new byte[n];
            rng.GetBytes(b);
            var sb = new StringBuilder();
            foreach (var x in b) sb.Append("abcdefghijkmnpqrstuvwxyz23456789"[x % 32]);
            return sb.ToString();
        }

        static string Hash(string salt, string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
        }

        static T Err<T>(T r, VerifyKeyResponseError e, string text) where T : OMResponse
        {
            r.Error = e;
            r.ErrorText = text;
            return r;
        }

        static T Bad<T>(T r) where T : OMResponse
        {
            return Err(r, VerifyKeyResponseError.FormatError, "format error");
        }

        static T Deny<T>(T r) where T : OMResponse
        {
            return Err(r, VerifyKeyResponseError.AccessDenied, "access denied");
        }

        static CredResult Fail(CredResult r, string text)
        {
            r.errorTxt = text;
            return r;
        }

        static void Send(HttpListenerContext ctx, string type, byte[] data)
        {
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        static void Load()
        {
            using (var s = File.OpenRead(statePath)) st = (State)new DataContractJsonSerializer(typeof(State)).ReadObject(s);
            stamp = File.GetLastWriteTimeUtc(statePath);
        }

        static void Save()
        {
            var ms = new MemoryStream();
            new DataContractJsonSerializer(typeof(State)).WriteObject(ms, st);
            File.WriteAllBytes(statePath, ms.ToArray());
            stamp = File.GetLastWriteTimeUtc(statePath);
        }
    }
}
