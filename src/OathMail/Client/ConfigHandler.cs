/*
 * Reads and writes the add-in's settings as registry strings under HKCU\RegPath, with typed
 * accessors over four encodings: plain strings, "1"/"0" flags, DateTime tick counts and enum
 * names. Global settings fall back to the Defaults table when absent. Per-account values sit in a
 * subkey named by the trimmed, lower-cased address and have no defaults. Every read and write goes
 * through NSDK.Registry.I, which makes them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using OathMail.Client;

namespace OathMail.Client.Config
{
    /// <summary>
    /// The add-in's settings, kept as strings in HKCU under RegPath; per-account values under
    /// RegPath\&lt;smtp address lower-case&gt;. Flags are "1"/"0".
    /// </summary>
    public static class ConfigHandler
    {
        /// <summary>
        /// Written once the defaults are seeded; versionValid compares the stored value with it.
        /// </summary>
        public const string ConfigVersion = "1";
        public const string RegPath = @"Software\OathMail";

        public static readonly TimeSpan AuthKeyExpirationTime = TimeSpan.FromHours(1);
        public static readonly TimeSpan FooterMessageExpirationTime = TimeSpan.FromDays(1);
        public static readonly TimeSpan EncryptedMessageExpirationTime = TimeSpan.FromDays(1);
        public static readonly TimeSpan EncryptionKeyExpirationTime = TimeSpan.FromDays(7);

        /// <summary>
        /// Read through Value, so a global setting missing from the registry still reads as its
        /// default. Account-level values never consult this table.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            { "ServerUrl", "http://127.0.0.1:8089/" }, { "RegisterUrl", "https://register.sydetec.example/" },
            { "DoEncrypt", "1" }, { "DoDecrypt", "1" }, { "DoReadSignature", "1" }, { "DoLogging", "0" },
            { "DoCacheEncrypted", "1" }, { "DoRemoveAttachmentsInSent", "1" }, { "DoFooter", "0" },
            { "ShowDecryptNow", "1" }, { "EmailWarn", "1" }, { "DontShowInviteHelp", "0" },
            { "UntrustedAction", "Move2Spam" }
        };

        static ConfigHandler()
        {
            // Seeding runs only while ConfigVersion is absent. After that, an entry added to
            // Defaults is not written but is still read through Value.
            if (Get("ConfigVersion") != null) return;
            // Values already present are kept, so earlier settings survive the seeding.
            foreach (var d in Defaults)
                if (Get(d.Key) == null) Set(d.Key, d.Value);
            // Written last, so if seeding fails part-way the version stays absent and the next
            // start seeds again.
            Set("ConfigVersion", ConfigVersion);
        }

        public static Microsoft.Win32.RegistryKey WritableHKCU
        {
            get { return Microsoft.Win32.Registry.CurrentUser; }
        }

        /// <summary>True when the stored configuration carries the version this add-in writes.</summary>
        public static bool versionValid
        {
            // False both when nothing is stored and when a different version string is stored.
            get { return Get("ConfigVersion") == ConfigVersion; }
        }

        public static string ServerUrl { get { return Value("ServerUrl"); } set { Set("ServerUrl", value); } }
        public static string RegisterUrl { get { return Value("RegisterUrl"); } set { Set("RegisterUrl", value); } }
        /// <summary>
        /// Global flags read "1" as true and anything else as false. A missing value takes its
        /// Defaults entry.
        /// </summary>
        public static bool DoEncrypt { get { return Flag("DoEncrypt"); } set { Flag("DoEncrypt", value); } }
        public static bool DoDecrypt { get { return Flag("DoDecrypt"); } set { Flag("DoDecrypt", value); } }
        public static bool DoLogging { get { return Flag("DoLogging"); } set { Flag("DoLogging", value); } }
        public static bool DoFooter { get { return Flag("DoFooter"); } set { Flag("DoFooter", value); } }
        /// <summary>
        /// These four have no setter here.
        /// </summary>
        public static bool DoReadSignature { get { return Flag("DoReadSignature"); } }
        public static bool DoCacheEncrypted { get { return Flag("DoCacheEncrypted"); } }
        public static bool DoRemoveAttachmentsInSent { get { return Flag("DoRemoveAttachmentsInSent"); } }
        public static bool ShowDecryptNow { get { return Flag("ShowDecryptNow"); } }
        /// <summary>
        /// Held in memory only, never stored, so it is false on every start.
        /// </summary>
        public static bool InviteButtonVisible { get; set; }

        public static AuthenticateSenderEnum UntrustedAction
        {
            get
            {
                AuthenticateSenderEnum a;
                // Unknown text, or a missing value with no default, reads as Move2Spam.
                return Enum.TryParse(Value("UntrustedAction"), out a) ? a : AuthenticateSenderEnum.Move2Spam;
            }
            // Stores the enum's name, which the getter parses back.
            set { Set("UntrustedAction", value.ToString()); }
        }

        /// <summary>
        /// Null until first set. The paired LastAskTime reads as DateTime.MinValue until then.
        /// </summary>
        public static string FooterMessage { get { return Get("FooterMessage"); } set { Set("FooterMessage", value); } }
        /// <summary>
        /// Stored as DateTime.Ticks text. The Kind is not kept, so the value reads back as
        /// Unspecified.
        /// </summary>
        public static DateTime FooterMessageLastAskTime { get { return Time("FooterMessageLastAskTime"); } set { Time("FooterMessageLastAskTime", value); } }
        public static string EncryptedMessage { get { return Get("EncryptedMessage"); } set { Set("EncryptedMessage", value); } }
        public static DateTime EncryptedMessageLastAskTime { get { return Time("EncryptedMessageLastAskTime"); } set { Time("EncryptedMessageLastAskTime", value); } }

        /// <summary>The account OMPClient last acted for.</summary>
        public static string LastOMAccountUsed { get { return Get("LastOMAccountUsed"); } internal set { Set("LastOMAccountUsed", value); } }

        /// <summary>Own address for account types that give none: the stored UserName, else the last account used.</summary>
        public static string UserName { get { return Get("UserName") ?? LastOMAccountUsed ?? ""; } }

        public static string AppTempFolderPath { get { return Path.Combine(Path.GetTempPath(), "OathMail"); } }

        public static string SetupPath
        {
            // Ends in a separator, so a file name can be appended by plain concatenation.
            get { return Path.GetDirectoryName(typeof(ConfigHandler).Assembly.Location) + Path.DirectorySeparatorChar; }
        }

        public static bool GetEmailWarn() { return Flag("EmailWarn"); }
        public static void SetEmailWarn(bool on) { Flag("EmailWarn", on); }
        public static bool GetDontShowInviteHelp() { return Flag("DontShowInviteHelp"); }
        public static void SetDontShowInviteHelp(bool on) { Flag("DontShowInviteHelp", on); }

        /// <summary>
        /// Account flags have no defaults, so an account never configured reads false.
        /// </summary>
        public static bool GetActive(string email) { return Flag("Active", email); }
        public static void SetActive(string email, bool on) { Flag("Active", on, email); }
        public static bool GetAutoInvite(string email) { return Flag("AutoInvite", email); }
        public static void SetAutoInvite(string email, bool on) { Flag("AutoInvite", on, email); }
        /// <summary>
        /// A missing message reads as "". The setter stores null as "", so the value is never
        /// removed.
        /// </summary>
        public static string GetPersonalMessage(string email) { return Get("PersonalMessage", email) ?? ""; }
        public static void SetPersonalMessage(string email, string text) { Set("PersonalMessage", text ?? "", email); }
        public static string GetAccessToken(string email) { return Get("AccessToken", email); }
        public static string GetAccessSecret(string email) { return Get("AccessSecret", email); }

        /// <summary>Invites left as last told by the service; -1 when unknown.</summary>
        public static int GetInvitesRemaining(string email)
        {
            int n;
            // A missing or non-numeric value gives -1.
            return int.TryParse(Get("InvitesRemaining", email), out n) ? n : -1;
        }

        public static void SetInvitesRemaining(string email, int n) { Set("InvitesRemaining", n.ToString(), email); }

        /// <summary>
        /// Set by the proxy test mail (RegPath\&lt;address&gt;\ProxyActionDefault); until then the
        /// proxy choice made when the account was added.
        /// </summary>
        public static bool GetUserProxyAction(string email) { return (Get("ProxyActionDefault", email) ?? Get("UseProxy", email)) == "1"; }

        /// <summary>Set by the proxy test mail (RegPath\Servers\&lt;server&gt;\IsProxy).</summary>
        public static bool GetServerProxyAction(string server)
        {
            // The server name is used as given, without the trimming and lower-casing that Key
            // applies to addresses. Anything but "1", including a missing key, gives false.
            return NSDK.Registry.I.Read(WritableHKCU, RegPath + @"\Servers\" + server, "IsProxy", "0") == "1";
        }

        public static AccountCredentials GetCredentials(string email)
        {
            // The stored Email value marks an account as set up. Without it no record is built,
            // even if a token is stored.
            var stored = Get("Email", email);
            if (stored == null) return null;
            return new AccountCredentials
            {
                Email = stored,
                Username = Get("Username", email),
                AccessToken = GetAccessToken(email),
                AccessSecret = GetAccessSecret(email),
                DontAskAgain = Flag("DontAskAgain", email),
                UseProxy = Flag("UseProxy", email)
            };
        }

        /// <summary>Stores the credentials; a null token or secret is removed, so GetAccessToken gives null.</summary>
        public static void SetCredentials(string email, AccountCredentials c)
        {
            // A record without Email falls back to the address it is stored under, so
            // GetCredentials will find it again.
            Set("Email", c.Email ?? email, email);
            // A null Username, token or secret passes null to Set, which deletes the value rather
            // than storing an empty string.
            Set("Username", c.Username, email);
            Set("AccessToken", c.AccessToken, email);
            Set("AccessSecret", c.AccessSecret, email);
            Flag("DontAskAgain", c.DontAskAgain, email);
            Flag("UseProxy", c.UseProxy, email);
        }

        /// <summary>The cached auth key of a sending account, or null.</summary>
        public static OathMailServerCredentials GetAuthKey(string email)
        {
            // Without a stored AuthKey there is no record. With one, LastAskTime comes from the
            // stored ticks, or MinValue if they are missing.
            var key = Get("AuthKey", email);
            if (key == null) return null;
            // Username is filled with the address itself, and DontAskAgain is true for every
            // cached key.
            return new OathMailServerCredentials { Email = email, Username = email, AuthKey = key, LastAskTime = Time("AuthKeyLastAskTime", email), DontAskAgain = true };
        }

        public static void SetAuthKey(string email, OathMailServerCredentials c)
        {
            // A null record deletes the key and writes MinValue ticks ("0"), so GetAuthKey then
            // returns null.
            Set("AuthKey", c == null ? null : c.AuthKey, email);
            Time("AuthKeyLastAskTime", c == null ? DateTime.MinValue : c.LastAskTime, email);
        }

        /// <summary>True when the body holds the encrypted-mail notice (plain text, or the text of its HTML form).</summary>
        public static bool IsBodyEncrypted(string body)
        {
            // Whitespace is collapsed on both sides, so the notice still matches after line
            // wrapping or HTML-to-text conversion changed its spacing. An empty or unset notice
            // never matches.
            var notice = Words(EncryptedMessage);
            // Example: the notice "Mail\n  is sealed" and the body "x Mail is\r\nsealed y" reduce
            // to "Mail is sealed" and "x Mail is sealed y", so Contains succeeds. The match is
            // case-sensitive.
            return notice.Length > 0 && Words(body).Contains(notice);
        }

        private static string Words(string s)
        {
            // Every run of whitespace becomes one space and the ends are trimmed, so " a\r\n\tb "
            // becomes "a b".
            return Regex.Replace(s ?? "", @"\s+", " ").Trim();
        }

        private static string Key(string email)
        {
            // Example: " A@B " maps to Software\OathMail\a@b. A null address means the root key,
            // where global settings live.
            return email == null ? RegPath : RegPath + @"\" + email.Trim().ToLowerInvariant();
        }

        private static string Get(string name, string email = null)
        {
            // A null default means a missing key or value reads as null, which the accessors here
            // treat as not set.
            return NSDK.Registry.I.Read(WritableHKCU, Key(email), name, null);
        }

        private static void Set(string name, string value, string email = null)
        {
            NSDK.Registry.I.Write(WritableHKCU, Key(email), name, value);
        }

        private static string Value(string name)
        {
            string d;
            Defaults.TryGetValue(name, out d);
            // A stored value wins over the default. A name missing from Defaults, with nothing
            // stored, gives null.
            return Get(name) ?? d;
        }

        private static bool Flag(string name, string email = null)
        {
            // Per-account flags read only the account key. Global flags go through Value and so
            // get defaults.
            return (email == null ? Value(name) : Get(name, email)) == "1";
        }

        private static void Flag(string name, bool on, string email = null)
        {
            Set(name, on ? "1" : "0", email);
        }

        private static DateTime Time(string name, string email = null)
        {
            long ticks;
            // Text that does not parse as ticks, including a missing value, gives
            // DateTime.MinValue.
            return long.TryParse(Get(name, email), out ticks) ? new DateTime(ticks) : DateTime.MinValue;
        }

        private static void Time(string name, DateTime t, string email = null)
        {
            Set(name, t.Ticks.ToString(), email);
        }
    }

    /// <summary>
    /// An account's access record for the service, read and written as separate registry values by
    /// GetCredentials and SetCredentials.
    /// </summary>
    public class AccountCredentials
    {
        public string Email { get; set; }
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public string AccessSecret { get; set; }
        public bool DontAskAgain { get; set; }
        public bool UseProxy { get; set; }
    }

    /// <summary>
    /// A cached auth key record. SetAuthKey stores only AuthKey and LastAskTime; the other fields
    /// are rebuilt on read.
    /// </summary>
    public class OathMailServerCredentials
    {
        public string Email { get; set; }
        public string Username { get; set; }
        public string AuthKey { get; set; }
        public DateTime LastAskTime { get; set; }
        public bool DontAskAgain { get; set; }
    }

    public class OathMailServerPublicCredentials
    {
        public string Email { get; set; }
        public string Username { get; set; }
        public DateTime LastAskTime { get; set; }
        public bool DontAskAgain { get; set; }
        public bool Authenticated { get; set; }
        public bool Trusted { get; set; }
        public SenderRatingEnum SenderRating { get; set; }
        public string Country { get; set; }
    }
}
