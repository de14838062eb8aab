using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using OathMail.Client.Config;
using Xunit;

namespace SolraTor.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// Runs the OathMail service stand-in on a free local port with temporary data and mail-drop
    /// folders and points ConfigHandler.ServerUrl/RegisterUrl at it. The settings live in
    /// ~/.mono/registry, so the test run needs HOME set to a temporary folder.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Alice = "alice@sydetec.example", Bob = "bob@sydetec.example", Carol = "carol@elsewhere.example",
            Dave = "dave@sydetec.example", Erin = "erin@sydetec.example";
        private Process server;
        private OutlookHost.Host host;

        public ServiceFixture()
        {
            var home = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if (!home.StartsWith(Path.GetFullPath(Path.GetTempPath())))
                throw new InvalidOperationException("Run the tests with HOME set to a temporary folder (HOME=$(mktemp -d)): the settings live in ~/.mono/registry.");
            Root = Path.Combine(Path.GetTempPath(), "oathmail-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            DataDir = Path.Combine(Root, "data");
            DropDir = Path.Combine(Root, "drop");
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Start();
            ConfigHandler.ServerUrl = Url;
            ConfigHandler.RegisterUrl = Url;
        }

        /// <summary>The folder of the test assembly and of the programs built beside it.</summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location);

        public string Root { get; private set; }
        public string DataDir { get; private set; }
        public string DropDir { get; private set; }
        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>Starts the service (again, on the same port and state) and waits until it listens.</summary>
        public void Start()
        {
            var exe = Path.Combine(Bin, "OathMailServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + DataDir + "\" \"" + DropDir + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            if (server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("the OathMail service stand-in did not start");
        }

        public void Stop()
        {
            if (server == null || server.HasExited) return;
            server.Kill();
            server.WaitForExit();
        }

        /// <summary>
        /// The start on a profile of Alice and Bob (registered, active), Carol and Dave (not
        /// registered) and Erin (registered, not active), made once: the add-in keeps its state in
        /// statics.
        /// </summary>
        public OutlookHost.Host Host
        {
            get
            {
                if (host != null) return host;
                Register(Alice);
                Register(Bob);
                Register(Erin);
                ConfigHandler.SetActive(Erin, false);
                var profile = Path.Combine(Root, "profile.txt");
                File.WriteAllText(profile, Alice + " pop3 Alice\n" + Bob + " pop3 Bob\n" + Carol + " imap Carol\n" + Dave + " pop3 Dave\n" + Erin + " pop3 Erin\n");
                return host = new OutlookHost.Host(profile, DropDir);
            }
        }

        public void Dispose()
        {
            if (host != null) host.Dispose();
            Stop();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        /// <summary>
        /// Registers an address through the registration pages as MiniOptions and the account
        /// verifier do (the confirmation mail is taken out of the drop), then stores the
        /// credentials and marks the account active.
        /// </summary>
        public AccountCredentials Register(string email, string password = "pass word&1")
        {
            var r = Check(Page("olrsvp.php?em=" + Uri.EscapeDataString(email), null));
            Check(Page("olrsvp.php", "vid=" + r.vid + "&vercode=" + Uri.EscapeDataString(r.vc) + "&password=" + Uri.EscapeDataString(password) + "&passconf=" + Uri.EscapeDataString(password)));
            var mail = Directory.GetFiles(Path.Combine(DropDir, email.ToLowerInvariant()), "*.eml").OrderBy(f => f).Last();
            var text = File.ReadAllText(mail);
            File.Delete(mail);
            Check(Page("olarrive.php", "vid=" + Header(text, "X-OM-VercodeId") + "&vercode=" + Uri.EscapeDataString(Header(text, "X-OM-Vercode"))));
            var c = Page("getcreds.php", "username=" + Uri.EscapeDataString(email) + "&pass=" + Uri.EscapeDataString(password));
            var creds = new AccountCredentials { Email = email, Username = email, AccessToken = Check(c).acctok, AccessSecret = c.accsec };
            ConfigHandler.SetCredentials(email, creds);
            ConfigHandler.SetActive(email, true);
            return creds;
        }

        /// <summary>Sets the version and download url ClientInfo reports (the service rereads its state file).</summary>
        public void SetClientInfo(string version, string url)
        {
            var path = Path.Combine(DataDir, "state.json");
            var json = Regex.Replace(File.ReadAllText(path), "\"LatestVersion\":\"[^\"]*\"", "\"LatestVersion\":\"" + version + "\"");
            File.WriteAllText(path, Regex.Replace(json, "\"DownloadUrl\":\"[^\"]*\"", "\"DownloadUrl\":\"" + url + "\""));
        }

        /// <summary>GET (form null) or form POST to a registration page; the reply as the dialogs read it.</summary>
        public CredResult Page(string page, string form)
        {
            var req = WebRequest.Create(Url + page);
            req.ContentType = "application/x-www-form-urlencoded";
            if (form != null)
            {
                req.Method = "POST";
                var data = Encoding.ASCII.GetBytes(form);
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream())
                return (CredResult)new DataContractJsonSerializer(typeof(CredResult)).ReadObject(s);
        }

        private static CredResult Check(CredResult r)
        {
            if (!r.success) throw new InvalidOperationException("registration failed: " + r.errorTxt);
            return r;
        }

        private static string Header(string mail, string name)
        {
            return Regex.Match(mail, "^" + name + ": *(.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;
        }

        [DataContract]
        public class CredResult
        {
            [DataMember] public bool success;
            [DataMember] public string errorTxt, acctok, accsec, vc, vid;
        }
    }
}
