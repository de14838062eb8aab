/*
 * Reads and writes the add-in's custom header properties on Outlook mail, decrypts messages that
 * carry an encrypted attachment, and adds matching columns to Outlook table views. Most readers
 * and writers come in twin overloads, one for a Redemption SafeMailItem and one for an RDOMail.
 * Each twin resolves a header name under the internet-headers property set with GetIDsFromNames,
 * ORs in the string type, and then reads or writes Fields. DecryptNow finds the encrypted
 * attachment, passes its bytes to OMPClient.DecryptMessage, replaces the attachments and body with
 * the decrypted content, records the outcome through AddEncryptedProperties and saves. The RDOMail
 * DecryptNow overloads then stamp an x-om-olrecvd header and start a thread that polls for the
 * saved mail before showing the form region.
 */
using NSDK;
using OathMail.Client;
using OathMail.Client.Config;
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using System.Reflection;
using System.Runtime.InteropServices;


namespace SolraTor
{
    /// <summary>
    /// Stateless static helpers. Every piece of state lives on the mail items themselves, in
    /// Outlook views, or in ConfigHandler. Callers own the MailItem, SafeMailItem and RDOMail
    /// objects they pass in. Methods release only the COM objects they obtain themselves, except
    /// where an RDOMail is created internally by DecryptNow.
    /// </summary>
    public static class EmailWrapper
    {
        /// <summary>
        /// Both MAPI tags below end in the type word 0x001E, the same value as PT_STRING8. Fields
        /// therefore hands their values back as strings, and the "as string" casts yield null only
        /// when the property is absent or not a string.
        /// </summary>
        private const int PR_INTERNET_MESSAGE_ID = 0x1035001E;
        private const int PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001E;
        /// <summary>
        /// Property-set GUID under which every "X-om-*" and "X-OM-*" header name is resolved to a
        /// named-property ID. Writers and readers must use the same set and the same spelling, or
        /// they will resolve to different IDs.
        /// </summary>
        private const string PS_INTERNET_HEADERS = "{00020386-0000-0000-C000-000000000046}";
        /// <summary>
        /// GetIDsFromNames returns the named-property ID in the high word of a tag. ORing this
        /// value sets the low type word, so the tag addresses the property as an 8-bit string in
        /// both reads and writes.
        /// </summary>
        private const int PT_STRING8 = 0x001E;

        /// <summary>
        /// Returns the stored PR_INTERNET_MESSAGE_ID value, or null when the item has no such
        /// string property. The transport headers are also read and run through
        /// GetMessageIdFromInternetHeader on every call. The returned value comes from the property
        /// alone, never from the header text.
        /// </summary>
        public static string GetMessageID(RDOMail mail)
        {
            string val_msgID = mail.Fields[PR_INTERNET_MESSAGE_ID] as string;
            string val_headers = mail.Fields[PR_TRANSPORT_MESSAGE_HEADERS] as string;
            string x = EmailWrapper.GetMessageIdFromInternetHeader(val_headers);
            return val_msgID;
        }

        /// <summary>
        /// SafeMailItem twin of the RDOMail overload above, with the same lookups and result. The
        /// SafeMailItem overload of DecryptNow calls it.
        /// </summary>
        public static string GetMessageID(SafeMailItem mail)
        {
            string val_msgID = mail.Fields[PR_INTERNET_MESSAGE_ID] as string;
            string val_headers = mail.Fields[PR_TRANSPORT_MESSAGE_HEADERS] as string;
            string x = EmailWrapper.GetMessageIdFromInternetHeader(val_headers);
            return val_msgID;
        }

        /// <summary>
        /// Pulls the text between the angle brackets of the first Message-ID header. The label
        /// match ignores case and tries three forms in turn: with a space before '&lt;', without
        /// the space, and the bare label. For "Message-ID: &lt;abc@x&gt;", the label is found at 0,
        /// '&lt;' at 12 and '&gt;' at 18, so Substring(13, 5) returns "abc@x". The result is an
        /// empty string, never null, when the input is null or empty, no label exists, or no '&lt;'
        /// with a later '&gt;' follows it.
        /// </summary>
        public static string GetMessageIdFromInternetHeader(string internetHeader)
        {
            String msgID = string.Empty;
            if (!String.IsNullOrEmpty(internetHeader))
            {
                int temp_index = internetHeader.IndexOf("Message-ID: <", StringComparison.InvariantCultureIgnoreCase);
                if (temp_index == -1)
                    temp_index = internetHeader.IndexOf("Message-ID:<", StringComparison.InvariantCultureIgnoreCase);
                if (temp_index == -1)
                    temp_index = internetHeader.IndexOf("Message-ID:", StringComparison.InvariantCultureIgnoreCase);
                // The '<' search runs from the label to the end of the text, not just to the end
                // of that line. Brackets on a folded continuation line are still found. Each -1
                // carries forward, so a missing label, '<' or '>' leaves msgID empty.
                int temp_startIndex = temp_index == -1 ? -1 : internetHeader.IndexOf('<', temp_index);
                int temp_endIndex = temp_startIndex == -1 ? -1 : internetHeader.IndexOf('>', temp_startIndex);
                // The start offset is one past '<' and the length stops just before '>', so
                // neither bracket is included.
                if (temp_endIndex != -1)
                    msgID = internetHeader.Substring(temp_startIndex + 1, temp_endIndex - (temp_startIndex + 1));
            }
            return msgID;
        }

        /// <summary>
        /// Opens the given mail in its own window, then makes the item with entryId the only
        /// selection in the active explorer, provided the current view can show it. Both mail and
        /// application are dereferenced straight away, so callers must pass both even though they
        /// default to null.
        /// </summary>
        public static void SelectAndOpenMail(string entryId, Microsoft.Office.Interop.Outlook.Application application = null, Microsoft.Office.Interop.Outlook.MailItem mail = null)
        {
            mail.Display();

            // Clearing first means the entry becomes the sole selection, not an addition to
            // whatever the user had selected.
            Microsoft.Office.Interop.Outlook.Explorer exp = application.ActiveExplorer();
            exp.ClearSelection();

            Microsoft.Office.Interop.Outlook.NameSpace namespace1 = application.Session;

            // The entry is resolved through the session rather than taken from the mail argument,
            // so the item selected is the one named by entryId.
            object mail_object = namespace1.GetItemFromID(entryId);

            // AddToSelection can only take an item that appears in the explorer's current view.
            // When it does not, the selection is simply left empty.
            if (exp.IsItemSelectableInView(mail_object))
            {
                exp.AddToSelection(mail_object);
            }
            else
            {
                //Not Selectable
            }

            // Only the three COM objects obtained inside this method are released. The caller's
            // mail and application references stay alive.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(mail_object);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(namespace1);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(exp);
        }

        /// <summary>
        /// True only when the X-om-signon value is exactly the lowercase string "true". When the
        /// named property is blank, the raw transport headers are scanned through GetProperty, so a
        /// header that arrived on the wire but was never promoted to a property still counts.
        /// </summary>
        public static bool IsSignOn(MailItem mail, SafeMailItem sitem)
        {
            // handle item being protected
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signon");
            userPropIndex |= PT_STRING8;
            // Returns null when the property is not set. IsNullOrWhiteSpace treats that the same
            // as blank or whitespace, and both send the lookup to the header text.
            string x_om_signon = sitem.Fields[userPropIndex] as string;
            if (String.IsNullOrWhiteSpace(x_om_signon))
                x_om_signon = GetProperty(mail, "X-om-signon");
            // Ordinal comparison: "True" or "TRUE" gives false.
            bool signOn = x_om_signon == "true";
            return signOn;
        }

        /// <summary>
        /// Convenience overload that discards the intermediate path.
        /// </summary>
        public static bool GetEncryptedProperties(MailItem mail, SafeMailItem sitem)
        {
            String intermediateFile;
            return GetEncryptedProperties(mail, sitem, out intermediateFile);
        }
        /// <summary>
        /// Reports whether X-om-encrypted holds any non-blank text, which AddEncryptedProperties
        /// writes as the account e-mail or "encrypted". The out path comes from X-om-enc-path and
        /// is joined to the user's temp folder, so a stored "m1.tmp" comes back as that name under
        /// Path.GetTempPath(). A blank stored path gives null. A rooted stored path is returned
        /// unchanged, because Path.Combine drops the first part when the second is rooted.
        /// </summary>
        public static bool GetEncryptedProperties(MailItem mail, SafeMailItem sitem, out String intermediateFile)
        {
            bool isEncrypted = false;
            intermediateFile = null;

            List<String> fields = new List<String>();
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-encrypted");
            userPropIndex |= PT_STRING8;
            string x_om_encrypted = sitem.Fields[userPropIndex] as string;
            // Only presence matters; the stored e-mail text itself is not returned.
            isEncrypted = (!String.IsNullOrWhiteSpace(x_om_encrypted));
            if (String.IsNullOrWhiteSpace(intermediateFile))
            {
                userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-enc-path");
                userPropIndex |= PT_STRING8;
                intermediateFile = sitem.Fields[userPropIndex] as string;
                // AddEncryptedProperties writes an empty string when it has no path, and this line
                // turns that back into null.
                intermediateFile = String.IsNullOrWhiteSpace(intermediateFile) ? null : Path.Combine(Path.GetTempPath(), intermediateFile);
            }
            return isEncrypted;
        }

        /// <summary>
        /// True when X-om-decrypted is non-blank. AddEncryptedProperties writes "True" there only
        /// for a successful decryption. AddDecryptedProperties can clear it to an empty string,
        /// after which this returns false.
        /// </summary>
        public static bool GetDecryptedProperties(MailItem mail, SafeMailItem sitem)
        {
            bool isDecrypted = false;
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-decrypted");
            userPropIndex |= PT_STRING8;
            string x_om_decrypted = sitem.Fields[userPropIndex] as string;
            isDecrypted = (!String.IsNullOrWhiteSpace(x_om_decrypted));
            return isDecrypted;
        }

        public static bool GetSignedProperties(MailItem mail, SafeMailItem sitem)
        {
            String intermediateFile;
            return GetSignedProperties(mail, sitem, out intermediateFile);
        }
        /// <summary>
        /// Same pattern as GetEncryptedProperties, using X-om-signed for the flag and X-om-sgn-path
        /// for the path. The path is resolved under the temp folder, or null when blank.
        /// </summary>
        public static bool GetSignedProperties(MailItem mail, SafeMailItem sitem, out String intermediateFile)
        {
            bool isSigned = false;
            intermediateFile = null;
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signed");
            userPropIndex |= PT_STRING8;
            string x_om_signed = sitem.Fields[userPropIndex] as string;
            isSigned = (!String.IsNullOrWhiteSpace(x_om_signed));
            if (String.IsNullOrWhiteSpace(intermediateFile))
            {
                userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-sgn-path");
                userPropIndex |= PT_STRING8;
                intermediateFile = sitem.Fields[userPropIndex] as string;
                intermediateFile = String.IsNullOrWhiteSpace(intermediateFile) ? null : Path.Combine(Path.GetTempPath(), intermediateFile);
            }
            return isSigned;
        }

        /// <summary>
        /// Convenience overload that discards the SignVerifiedPath value.
        /// </summary>
        public static bool GetSignVerifiedProperties(MailItem mail, SafeMailItem sitem, RDOUserProperties properties)
        {
            String intermediateFile;
            return GetSignVerifiedProperties(mail, sitem, properties, out intermediateFile);
        }
        /// <summary>
        /// Scans the user-property collection by name rather than through named-property tags.
        /// RDOUserProperties is indexed from 1, so the loop runs 1..Count inclusive. With duplicate
        /// names, the last match wins. Each property object is released inside the loop, so none
        /// are left for the caller. The result is false when no SignVerified property exists.
        /// </summary>
        public static bool GetSignVerifiedProperties(MailItem mail, SafeMailItem sitem, RDOUserProperties properties, out String intermediateFile)
        {
            bool isSignedVerifiedPropFound = false;
            bool isSignedVerifiedPathPropFound = false;
            bool isSignedVerified = false;
            intermediateFile = null;

            for (int i = 1; i <= properties.Count; i++)
            {
                RDOUserProperty userProp = properties[i];

                if (userProp.Name == "SignVerified")
                {
                    isSignedVerifiedPropFound = true;
                    // An unboxing cast, so a SignVerified value that is not a bool throws
                    // InvalidCastException out of this method.
                    isSignedVerified = (bool)userProp.Value;
                }
                else if (userProp.Name == "SignVerifiedPath")
                {
                    isSignedVerifiedPathPropFound = true;
                    // The path is returned exactly as stored, without the temp-folder join that
                    // the header-based readers apply.
                    intermediateFile = userProp.Value as string;
                }
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);
            }

            return isSignedVerifiedPropFound ? isSignedVerified : false;
        }


        /// <summary>
        /// True only when both X-OM-Reputation and X-OM-Country are non-blank. Neither value is
        /// returned; callers learn only that both headers are present.
        /// </summary>
        public static bool GetReputationCountry(MailItem mail, SafeMailItem sitem)
        {
            bool isReputationPropFound = false;
            bool isCountryPropFound = false;

            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Reputation");
            userPropIndex |= PT_STRING8;
            string x_om_reputation = sitem.Fields[userPropIndex] as string;
            isReputationPropFound = (!String.IsNullOrWhiteSpace(x_om_reputation));

            userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Country");
            userPropIndex |= PT_STRING8;
            string x_om_country = sitem.Fields[userPropIndex] as string;
            isCountryPropFound = (!String.IsNullOrWhiteSpace(x_om_country));

            // Equivalent to isReputationPropFound && isCountryPropFound.
            return isReputationPropFound ? isCountryPropFound : false;
        }

        /// <summary>
        /// Finds a header value by scanning the item's raw transport headers instead of a named
        /// property. The Redemption MAPIUtils object is bound to the Outlook session's MAPI object
        /// so HrGetOneProp can read PR_TRANSPORT_MESSAGE_HEADERS from the mail. The application
        /// defaults to the mail's own. Returns null when the item has no header text or no line
        /// matches.
        /// </summary>
        public static string GetProperty(MailItem mail, string property, Microsoft.Office.Interop.Outlook.Application application = null)
        {
            String retVal = null;

            // Get the MAPIUtils object
            application = application ?? mail.Application;
            MAPIUtils util = RedemptionLoader.new_MAPIUtils();
            util.MAPIOBJECT = application.Session.MAPIOBJECT;

            var transportMessageObject = util.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            // A direct cast, not "as", so a non-string property value throws here instead of
            // returning null.
            var transportMessageStr = (string)transportMessageObject;

            if (String.IsNullOrEmpty(transportMessageStr))
                return retVal;

            // Splitting on both CR and LF with empty entries removed yields one entry per physical
            // line. A folded header contributes only its first line, and continuation lines are
            // treated as separate rows.
            var allRows = transportMessageStr.Split(new char[] { (char)0x0D, (char)0x0A }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var allRow in allRows)
            {
                var row = allRow.Trim();
                // The match ignores case and requires the colon right after the name. Asking for
                // "X-om-signon" matches "x-om-signon: true" but not "X-om-signon-extra: 1". The
                // first match wins, and its value is returned trimmed, so that row yields "true".
                if (row.ToLower().StartsWith(property.ToLower() + ":"))
                {
                    retVal = row.Substring((property.ToLower() + ":").Length).Trim();
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// RDOMail twin of the SafeMailItem IsSignOn above, with the same lowercase "true" rule and
        /// the same fallback to the transport-header scan.
        /// </summary>
        public static bool IsSignOn(MailItem mail, RDOMail sitem)
        {
            // handle item being protected
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signon");
            userPropIndex |= PT_STRING8;
            string x_om_signon = sitem.Fields[userPropIndex] as string;
            if (String.IsNullOrWhiteSpace(x_om_signon))
                x_om_signon = GetProperty(mail, "X-om-signon");
            bool signOn = x_om_signon == "true";
            return signOn;
        }

        /// <summary>
        /// RDOMail convenience overload that discards the path.
        /// </summary>
        public static bool GetEncryptedProperties(MailItem mail, RDOMail sitem)
        {
            String intermediateFile;
            return GetEncryptedProperties(mail, sitem, out intermediateFile);
        }
        /// <summary>
        /// RDOMail twin of the SafeMailItem GetEncryptedProperties: presence of X-om-encrypted,
        /// plus X-om-enc-path joined to the temp folder or null when blank.
        /// </summary>
        public static bool GetEncryptedProperties(MailItem mail, RDOMail sitem, out String intermediateFile)
        {
            bool isEncrypted = false;
            intermediateFile = null;

            List<String> fields = new List<String>();
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-encrypted");
            userPropIndex |= PT_STRING8;
            string x_om_encrypted = sitem.Fields[userPropIndex] as string;
            isEncrypted = (!String.IsNullOrWhiteSpace(x_om_encrypted));
            if (String.IsNullOrWhiteSpace(intermediateFile))
            {
                userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-enc-path");
                userPropIndex |= PT_STRING8;
                intermediateFile = sitem.Fields[userPropIndex] as string;
                intermediateFile = String.IsNullOrWhiteSpace(intermediateFile) ? null : Path.Combine(Path.GetTempPath(), intermediateFile);
            }
            return isEncrypted;
        }

        /// <summary>
        /// RDOMail twin: non-blank X-om-decrypted means decrypted.
        /// </summary>
        public static bool GetDecryptedProperties(MailItem mail, RDOMail sitem)
        {
            bool isDecrypted = false;
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-decrypted");
            userPropIndex |= PT_STRING8;
            string x_om_decrypted = sitem.Fields[userPropIndex] as string;
            isDecrypted = (!String.IsNullOrWhiteSpace(x_om_decrypted));
            return isDecrypted;
        }

        /// <summary>
        /// RDOMail convenience overload that discards the signed path.
        /// </summary>
        public static bool GetSignedProperties(MailItem mail, RDOMail sitem)
        {
            String intermediateFile;
            return GetSignedProperties(mail, sitem, out intermediateFile);
        }
        /// <summary>
        /// RDOMail twin of GetSignedProperties, reading X-om-signed and X-om-sgn-path the same way.
        /// </summary>
        public static bool GetSignedProperties(MailItem mail, RDOMail sitem, out String intermediateFile)
        {
            bool isSigned = false;
            intermediateFile = null;
            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signed");
            userPropIndex |= PT_STRING8;
            string x_om_signed = sitem.Fields[userPropIndex] as string;
            isSigned = (!String.IsNullOrWhiteSpace(x_om_signed));
            if (String.IsNullOrWhiteSpace(intermediateFile))
            {
                userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-sgn-path");
                userPropIndex |= PT_STRING8;
                intermediateFile = sitem.Fields[userPropIndex] as string;
                intermediateFile = String.IsNullOrWhiteSpace(intermediateFile) ? null : Path.Combine(Path.GetTempPath(), intermediateFile);
            }
            return isSigned;
        }

        /// <summary>
        /// RDOMail twin: true only when both reputation and country headers are non-blank.
        /// </summary>
        public static bool GetReputationCountry(MailItem mail, RDOMail sitem)
        {
            bool isReputationPropFound = false;
            bool isCountryPropFound = false;

            int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Reputation");
            userPropIndex |= PT_STRING8;
            string x_om_reputation = sitem.Fields[userPropIndex] as string;
            isReputationPropFound = (!String.IsNullOrWhiteSpace(x_om_reputation));

            userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Country");
            userPropIndex |= PT_STRING8;
            string x_om_country = sitem.Fields[userPropIndex] as string;
            isCountryPropFound = (!String.IsNullOrWhiteSpace(x_om_country));

            return isReputationPropFound ? isCountryPropFound : false;
        }

        /// <summary>
        /// Builds an ID from local time to the millisecond, in
        /// year_month_day_hour_minute_second_millisecond_ form, followed by the sender string. Two
        /// calls with the same sender within one millisecond produce the same ID, and a null sender
        /// leaves only the timestamp part.
        /// </summary>
        public static String NewTrackingID(string sender)
        {
            return DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff_") + sender;
        }
        /// <summary>
        /// Reads X-OM-Tracking-ID as stored. Any failure while resolving or reading is logged and
        /// turned into a null return. Null also comes back when the property is absent, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public static String GetTrackingID(MailItem mail, RDOMail sitem)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Tracking-ID");
                userPropIndex |= PT_STRING8;
                string x_om_trackingid = sitem.Fields[userPropIndex] as string;
                return x_om_trackingid;
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }

            return null;
        }
        /// <summary>
        /// SafeMailItem twin of the RDOMail GetTrackingID, with the same logging and null results.
        /// </summary>
        public static String GetTrackingID(MailItem mail, SafeMailItem sitem)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-OM-Tracking-ID");
                userPropIndex |= PT_STRING8;
                string x_om_trackingid = sitem.Fields[userPropIndex] as string;
                return x_om_trackingid;
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Returns elapsed seconds since the Unix epoch as text. The epoch is built with
        /// unspecified kind, which ToLocalTime treats as UTC and shifts into local time, and the
        /// current time is already local. Subtracting two local values therefore gives roughly the
        /// epoch offset. TotalSeconds is a double, so the string includes a fractional part
        /// formatted with the current culture's decimal separator.
        /// </summary>
        public static string GetNewTimestamp()
        {
            DateTime localDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
            var TimeSpan = DateTime.Now.ToLocalTime() - localDateTime;
            return TimeSpan.TotalSeconds.ToString();
        }

        /// <summary>
        /// Writes the encryption marker headers onto the SafeMailItem without saving it.
        /// X-om-encrypted gets the e-mail, or "encrypted" when none is given. X-om-decrypted gets
        /// "True" only when isDecrypted is set. X-om-enc-path always gets the path or an empty
        /// string. When hashHeaders is supplied, each written value is mirrored under its full
        /// property tag. Any exception is logged, so a failure part-way leaves the earlier writes
        /// in place.
        /// </summary>
        public static void AddEncryptedProperties(MailItem mail, SafeMailItem sitem, string email, string intermediateFile, bool isDecrypted, bool addColumns = true, Dictionary<int, string> hashHeaders = null)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-encrypted");
                userPropIndex |= PT_STRING8;
                sitem.Fields[userPropIndex] = (email == null) ? "encrypted" : email;
                if (hashHeaders != null)
                    hashHeaders[userPropIndex] = (email == null) ? "encrypted" : email;

                // handle item being protected
                int userPropDecIndex;
                // With isDecrypted false, nothing is written here, so an earlier "True" survives.
                // AddDecryptedProperties is the method that clears it.
                if (isDecrypted)
                {
                    userPropDecIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-decrypted");
                    userPropDecIndex |= PT_STRING8;
                    // bool.ToString gives "True". The readers only test for non-blank text, so any
                    // non-empty value would count as decrypted.
                    sitem.Fields[userPropDecIndex] = isDecrypted.ToString();
                    if (hashHeaders != null)
                        hashHeaders[userPropDecIndex] = isDecrypted.ToString();
                }

                int userPropEncIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-enc-path");
                userPropEncIndex |= PT_STRING8;
                // An empty string rather than null is stored, and GetEncryptedProperties maps it
                // back to a null path.
                sitem.Fields[userPropEncIndex] = intermediateFile ?? "";
                if (hashHeaders != null)
                    hashHeaders[userPropEncIndex] = intermediateFile ?? "";
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }
        }

        /// <summary>
        /// RDOMail twin of the SafeMailItem writer above, with identical headers, values and
        /// hashHeaders mirroring. The RDOMail DecryptNow overloads call it after each decryption
        /// attempt.
        /// </summary>
        public static void AddEncryptedProperties(MailItem mail, RDOMail sitem, string email, string intermediateFile, bool isDecrypted, bool addColumns = true, Dictionary<int, string> hashHeaders = null)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-encrypted");
                userPropIndex |= PT_STRING8;
                sitem.Fields[userPropIndex] = (email == null) ? "encrypted" : email;
                if (hashHeaders != null)
                    hashHeaders[userPropIndex] = (email == null) ? "encrypted" : email;

                // handle item being protected
                int userPropDecIndex;
                if (isDecrypted)
                {
                    userPropDecIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-decrypted");
                    userPropDecIndex |= PT_STRING8;
                    sitem.Fields[userPropDecIndex] = isDecrypted.ToString();
                    if (hashHeaders != null)
                        hashHeaders[userPropDecIndex] = isDecrypted.ToString();
                }

                int userPropEncIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-enc-path");
                userPropEncIndex |= PT_STRING8;
                sitem.Fields[userPropEncIndex] = intermediateFile ?? "";
                if (hashHeaders != null)
                    hashHeaders[userPropEncIndex] = intermediateFile ?? "";
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }
        }

        /// <summary>
        /// Writes X-om-signed (the e-mail, or "signed") and X-om-sgn-path (the path or an empty
        /// string) on a SafeMailItem. Unlike the RDOMail overload, there is no hashHeaders mirror.
        /// Failures are logged, and the item is not saved here.
        /// </summary>
        public static void AddSignedProperties(MailItem mail, SafeMailItem sitem, string email, string intermediateFile, bool isSigned = true, bool addColumns = true)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signed");
                userPropIndex |= PT_STRING8;
                sitem.Fields[userPropIndex] = (email == null) ? "signed" : email;
                int userPathPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-sgn-path");
                userPathPropIndex |= PT_STRING8;
                sitem.Fields[userPathPropIndex] = intermediateFile ?? "";
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }
        }

        /// <summary>
        /// RDOMail version of AddSignedProperties, which also mirrors both values into hashHeaders
        /// by property tag when a dictionary is given.
        /// </summary>
        public static void AddSignedProperties(MailItem mail, RDOMail sitem, string email, string intermediateFile, bool isSigned = true, bool addColumns = true, Dictionary<int, string> hashHeaders = null)
        {
            try
            {
                int userPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-signed");
                userPropIndex |= PT_STRING8;
                sitem.Fields[userPropIndex] = (email == null) ? "signed" : email;
                if (hashHeaders != null)
                    hashHeaders[userPropIndex] = (email == null) ? "signed" : email;
                int userPathPropIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-sgn-path");
                userPathPropIndex |= PT_STRING8;
                sitem.Fields[userPathPropIndex] = intermediateFile ?? "";
                if (hashHeaders != null)
                    hashHeaders[userPathPropIndex] = intermediateFile ?? "";
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }
        }

        /// <summary>
        /// Sets or clears X-om-decrypted. True writes "True". False reads the current value and
        /// blanks it only when something is there, so an item that never had the property is left
        /// untouched. After a clear, GetDecryptedProperties returns false. Nothing is saved here.
        /// </summary>
        public static void AddDecryptedProperties(MailItem mail, RDOMail sitem, string email, bool isDecrypted, bool addColumns = true)
        {
            try
            {
                // handle item being protected
                int userPropDecIndex = sitem.GetIDsFromNames(PS_INTERNET_HEADERS, "X-om-decrypted");
                userPropDecIndex |= PT_STRING8;
                if (isDecrypted)
                {
                    sitem.Fields[userPropDecIndex] = isDecrypted.ToString();
                }
                else
                {
                    string x_om_decrypted = sitem.Fields[userPropDecIndex] as string;
                    if (!String.IsNullOrWhiteSpace(x_om_decrypted))
                        sitem.Fields[userPropDecIndex] = "";
                }
            }
            catch (System.Exception e)
            {
                Log.I.Error(e);
            }
        }

        /// <summary>
        /// Records signature-verification state as Outlook user properties instead of header
        /// properties. SignVerified is a yes/no field shown as an icon, and SignVerifiedPath is
        /// text holding the path or an empty string. Each property object is released as soon as
        /// its value is set. With addColumns, AddFields puts a SignVerified column into the active
        /// explorer's table view. Errors go to SafeLog.
        /// </summary>
        public static void AddSignVerifiedProperties(MailItem mail, SafeMailItem sitem, Microsoft.Office.Interop.Outlook.UserProperties properties, string email, string intermediateFile, bool isSignedVerified = true, bool addColumns = true)
        {
            try
            {
                // The third argument of UserProperties.Add asks Outlook to add the property to the
                // folder's fields as well, which the view column built by AddFields relies on to
                // show a value.
                Microsoft.Office.Interop.Outlook.UserProperty userProp = properties.Add("SignVerified", OlUserPropertyType.olYesNo, true, OlFormatYesNo.olFormatYesNoIcon);
                userProp.Value = isSignedVerified;
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                userProp = properties.Add("SignVerifiedPath", OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
                userProp.Value = intermediateFile ?? "";
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                // Only SignVerified gets a column; the path stays hidden from the view.
                if(addColumns)
                    AddFields(mail, new string[] { "SignVerified" });
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Marks an RDOMail through user properties: Encrypted is always true, Decrypted follows
        /// isDecrypted, and DecryptedPath holds the path or an empty string. With addColumns, all
        /// three get columns in the active explorer's view. The mail is not saved here, so the
        /// values persist only if the caller saves it.
        /// </summary>
        public static void AddEncryptedProperties(Microsoft.Office.Interop.Outlook.Application application, RDOMail mail, string intermediateFile, bool isDecrypted, bool addColumns = true)
        {
            try
            {
                RDOUserProperty userProp = mail.UserProperties.Add("Encrypted", rdoUserPropertyType.olYesNo, true);
                userProp.Value = true;
                userProp = mail.UserProperties.Add("Decrypted", rdoUserPropertyType.olYesNo, true);
                userProp.Value = isDecrypted;
                userProp = mail.UserProperties.Add("DecryptedPath", rdoUserPropertyType.olText, true);
                userProp.Value = intermediateFile ?? "";

                if(addColumns)
                    AddFields(application, mail, new string[] { "Encrypted", "Decrypted", "DecryptedPath" });
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// RDOMail user-property form of the signed marker. Signed follows isSigned and SignedPath
        /// holds the path or an empty string. Both get columns when addColumns is set. No save
        /// happens here.
        /// </summary>
        public static void AddSignedProperties(Microsoft.Office.Interop.Outlook.Application application, RDOMail mail, string intermediateFile, bool isSigned = true, bool addColumns = true)
        {
            try
            {
                RDOUserProperty userProp = mail.UserProperties.Add("Signed", rdoUserPropertyType.olYesNo, true);
                userProp.Value = isSigned;
                userProp = mail.UserProperties.Add("SignedPath", rdoUserPropertyType.olText, true);
                userProp.Value = intermediateFile ?? "";
                if(addColumns)
                    AddFields(application, mail, new string[] { "Signed", "SignedPath" });
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Same as the SafeMailItem overload of AddSignVerifiedProperties. The sitem argument is
        /// not touched; values go through the Outlook UserProperties collection passed in.
        /// </summary>
        public static void AddSignVerifiedProperties(MailItem mail, RDOMail sitem, Microsoft.Office.Interop.Outlook.UserProperties properties, string email, string intermediateFile, bool isSignedVerified = true, bool addColumns = true)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.UserProperty userProp = properties.Add("SignVerified", OlUserPropertyType.olYesNo, true, OlFormatYesNo.olFormatYesNoIcon);
                userProp.Value = isSignedVerified;
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                userProp = properties.Add("SignVerifiedPath", OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
                userProp.Value = intermediateFile ?? "";
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                if(addColumns)
                    AddFields(mail, new string[] { "SignVerified" });
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Variant that writes through a Redemption RDOUserProperties collection. Redemption's Add
        /// takes no display format here, so SignVerified uses the collection's default yes/no
        /// format. The column is still added through the Outlook mail's active explorer.
        /// </summary>
        public static void AddSignVerifiedProperties(MailItem mail, RDOMail sitem, Redemption.RDOUserProperties properties, string email, string intermediateFile, bool isSignedVerified = true, bool addColumns = true)
        {
            try
            {
                var userProp = properties.Add("SignVerified", rdoUserPropertyType.olYesNo, true);
                userProp.Value = isSignedVerified;
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                userProp = properties.Add("SignVerifiedPath", rdoUserPropertyType.olText, true);
                userProp.Value = intermediateFile ?? "";
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);

                if(addColumns)
                    AddFields(mail, new string[] { "SignVerified" });
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Convenience overload that discards the SignVerifiedPath value.
        /// </summary>
        public static bool GetSignVerifiedProperties(MailItem mail, RDOMail sitem, RDOUserProperties properties)
        {
            String intermediateFile;
            return GetSignVerifiedProperties(mail, sitem, properties, out intermediateFile);
        }
        /// <summary>
        /// RDOMail twin of the RDOUserProperties reader above: a 1-based scan, last match wins,
        /// each property released, and false when SignVerified is missing.
        /// </summary>
        public static bool GetSignVerifiedProperties(MailItem mail, RDOMail sitem, RDOUserProperties properties, out String intermediateFile)
        {
            bool isSignedVerifiedPropFound = false;
            bool isSignedVerifiedPathPropFound = false;
            bool isSignedVerified = false;
            intermediateFile = null;

            for (int i = 1; i <= properties.Count; i++)
            {
                RDOUserProperty userProp = properties[i];

                if (userProp.Name == "SignVerified")
                {
                    isSignedVerifiedPropFound = true;
                    isSignedVerified = (bool)userProp.Value;
                }
                else if (userProp.Name == "SignVerifiedPath")
                {
                    isSignedVerifiedPathPropFound = true;
                    intermediateFile = userProp.Value as string;
                }
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);
            }

            return isSignedVerifiedPropFound ? isSignedVerified : false;
        }

        /// <summary>
        /// Same scan over an Outlook UserProperties collection, which is also indexed from 1. A
        /// non-bool SignVerified value throws on the cast.
        /// </summary>
        public static bool GetSignVerifiedProperties(MailItem mail, RDOMail sitem, Microsoft.Office.Interop.Outlook.UserProperties properties, out String intermediateFile)
        {
            bool isSignedVerifiedPropFound = false;
            bool isSignedVerifiedPathPropFound = false;
            bool isSignedVerified = false;
            intermediateFile = null;

            for (int i = 1; i <= properties.Count; i++)
            {
                Microsoft.Office.Interop.Outlook.UserProperty userProp = properties[i];

                if (userProp.Name == "SignVerified")
                {
                    isSignedVerifiedPropFound = true;
                    isSignedVerified = (bool)userProp.Value;
                }
                else if (userProp.Name == "SignVerifiedPath")
                {
                    isSignedVerifiedPathPropFound = true;
                    intermediateFile = userProp.Value as string;
                }
                if (userProp != null && Marshal.IsComObject(userProp))
                    Marshal.ReleaseComObject(userProp);
            }

            return isSignedVerifiedPropFound ? isSignedVerified : false;
        }

        /// <summary>
        /// Inserts one text column per missing field into an Outlook table view by editing the view
        /// XML. The view is the current view of the mail's sent-items folder when useSentFolderView
        /// is set, otherwise the active explorer's current view. Fields that already have a
        /// matching heading are skipped, and the view is saved and applied only when something was
        /// added. Any failure is logged and leaves the view as it was.
        /// </summary>
        public static void AddFields(MailItem mail, String[] fields, bool useSentFolderView = false)
        {
            TableView tv = null;
            Microsoft.Office.Interop.Outlook.Application app = null;
            Explorer exp = null;

            // If the chosen view is not a TableView, the "as" cast yields null and the first
            // tv.XML access throws. The catch below logs it, so non-table views are left
            // unchanged.
            try
            {
                // add columns to display fields
                if (useSentFolderView)
                    tv = mail.SaveSentMessageFolder.CurrentView as TableView;
                else
                {
                    app = mail.Application;
                    exp = app.ActiveExplorer();
                    tv = exp.CurrentView as TableView;
                }
                // Set once any column is added. It gates both the string splice and the
                // Save/Apply, so an unchanged view is never rewritten.
                bool modified = false;
                var viewXml = tv.XML;
                // Searches run on a lowercased copy. ToLower keeps the string length, so an index
                // found in the copy points to the same place in viewXml.
                var lower = viewXml.ToLower();
                // The dump file name is built on every call, but the view XML is written to the
                // temp folder only when logging is on. The name has one-second resolution, so two
                // dumps within the same second share a file.
                var fieldsFile = Path.Combine(ConfigHandler.AppTempFolderPath, DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss") + "_fields.xml");
                if (ConfigHandler.DoLogging)
                    FileUtilities.I.String2File(fieldsFile, viewXml);

                // viewXml has double quotes escaped with entity => &quot;
                int maxLinesInMultiLineView = tv.MaxLinesInMultiLineView;
                OlMultiLine multiline = tv.MultiLine;
                int multilineWidth = tv.MultiLineWidth;
                // cannot set MaxLinesInMultiLineView or Multiline or MultiLineWidth until finished with tv (ResetView), then keep reference to tv

                if (tv != null)
                {
                    // A field counts as present only on an exact heading match, ignoring case,
                    // such as "<heading>signverified</heading>" for "SignVerified".
                    bool[] fieldFound = new bool[fields.Length];
                    for (int i = 0; i < fields.Length; i++)
                        if (lower.Contains("<heading>" + fields[i].ToLower() + "</heading>"))
                            fieldFound[i] = true;

                    // find a good insert location, start after Subject or From, add before end </column>
                    int subjectIndex = lower.LastIndexOf("<heading>Subject</heading>".ToLower(), lower.Length - 1);
                    // LastIndexOf finds the final Subject and From headings, and Max keeps
                    // whichever appears later in the XML. From there, the first "</column>" closes
                    // that column, and the insert point moves just past the following newline. If
                    // Subject sits at 400 and From at 250, the search starts at 400; a "</column>"
                    // at 460 followed by a newline at 469 puts new columns at 470.
                    int fromIndex = lower.LastIndexOf("<heading>From</heading>".ToLower(), lower.Length - 1);
                    int insertIndex = Math.Max(subjectIndex, fromIndex);
                    if (insertIndex > -1)
                    {
                        insertIndex = lower.IndexOf("</column>", insertIndex);
                        insertIndex = lower.IndexOf("\n", insertIndex) + 1;
                    }
                    else
                    {
                        // Fallback when neither heading exists: the insert goes at the start of
                        // the line that holds the last "<orderby>" element.
                        insertIndex = lower.LastIndexOf("<orderby>", lower.Length - 1);
                        insertIndex = lower.LastIndexOf("\n", insertIndex - 1) + 1;
                    }
                    string modifiedString = "";
                    // Missing fields are appended in array order, each as a complete column block,
                    // so several fields come out as consecutive columns at a single insert point.
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (!fieldFound[i])
                        {
                            // Each block names the field as the heading and points the column at a
                            // string-named MAPI property of the same name under a fixed
                            // property-set GUID. It uses string type, width 10 and right-aligned
                            // text.
                            modifiedString += "\r\n\t<column>";
                            modifiedString += "\r\n\t\t<heading>" + fields[i] + "</heading>";
                            modifiedString += "\r\n\t\t<prop>http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/" + fields[i] + "</prop>";
                            modifiedString += "\r\n\t\t<type>string</type>";
                            modifiedString += "\r\n\t\t<width>10</width>";
                            modifiedString += "\r\n\t\t<style>padding-left:3px;;text-align:right</style>";
                            modifiedString += "\r\n\t</column>";
                            modified = true;
                        }
                    }
                    if (modified)
                        viewXml = viewXml.Substring(0, insertIndex) + modifiedString + viewXml.Substring(insertIndex);
                }
                if (modified)
                {
                    // Only reached when at least one column was added.
                    tv.XML = viewXml;

                    // destroying CurrentView (tv) after setting tv.XML and tv.Save() will NOT save view changes to outlook message store
                    // thus, it is critical to call tv.Save() then tv.Apply()
                    tv.Save();
                    tv.Apply();
                }
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
                // Releases the view, application and explorer this method obtained. The caller's
                // mail object is never released here.
                if (tv != null && Marshal.IsComObject(tv))
                    Marshal.ReleaseComObject(tv);
                if (app != null && Marshal.IsComObject(app))
                    Marshal.ReleaseComObject(app);
                if (exp != null && Marshal.IsComObject(exp))
                    Marshal.ReleaseComObject(exp);
            }

        }

        /// <summary>
        /// RDOMail twin of AddFields with the same insertion logic. The view is fetched before the
        /// try block, so an exception while getting the explorer or folder view reaches the caller
        /// instead of being logged. Only the view is released in the finally block.
        /// </summary>
        public static void AddFields(Microsoft.Office.Interop.Outlook.Application application, RDOMail mail, String[] fields, bool useSentFolderView = false)
        {
            TableView tv = null;
            if (useSentFolderView)
                tv = mail.SaveSentMessageFolder.CurrentView as TableView;
            else
                tv = application.ActiveExplorer().CurrentView as TableView;
            // Everything from here down matches the MailItem overload: a lowercase copy for
            // searching, heading-based presence checks, insertion after the later of Subject and
            // From, and Save followed by Apply only when modified.
            try
            {
                bool modified = false;
                var viewXml = tv.XML;
                var lower = viewXml.ToLower();
                var fieldsFile = Path.Combine(ConfigHandler.AppTempFolderPath, DateTime.Now.ToString("yyyy-MM-dd HH_mm_ss") + "_fields.xml");
                if (ConfigHandler.DoLogging)
                    FileUtilities.I.String2File(fieldsFile, viewXml);

                // viewXml has double quotes escaped with entity => &quot;
                int maxLinesInMultiLineView = tv.MaxLinesInMultiLineView;
                OlMultiLine multiline = tv.MultiLine;
                int multilineWidth = tv.MultiLineWidth;
                // cannot set MaxLinesInMultiLineView or Multiline or MultiLineWidth until finished with tv (ResetView), then keep reference to tv

                if (tv != null)
                {
                    bool[] fieldFound = new bool[fields.Length];
                    for (int i = 0; i < fields.Length; i++)
                        if (lower.Contains("<heading>" + fields[i].ToLower() + "</heading>"))
                            fieldFound[i] = true;

                    // find a good insert location, start after Subject or From, add before end </column>
                    int subjectIndex = lower.LastIndexOf("<heading>Subject</heading>".ToLower(), lower.Length - 1);
                    int fromIndex = lower.LastIndexOf("<heading>From</heading>".ToLower(), lower.Length - 1);
                    int insertIndex = Math.Max(subjectIndex, fromIndex);
                    if (insertIndex > -1)
                    {
                        // Same insert-point rule as the MailItem overload: just past the newline
                        // after the closing tag of the later Subject or From column.
                        insertIndex = lower.IndexOf("</column>", insertIndex);
                        insertIndex = lower.IndexOf("\n", insertIndex) + 1;
                    }
                    else
                    {
                        // Same fallback: the start of the line holding the last "<orderby>".
                        insertIndex = lower.LastIndexOf("<orderby>", lower.Length - 1);
                        insertIndex = lower.LastIndexOf("\n", insertIndex - 1) + 1;
                    }
                    string modifiedString = "";
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (!fieldFound[i])
                        {
                            modifiedString += "\r\n\t<column>";
                            modifiedString += "\r\n\t\t<heading>" + fields[i] + "</heading>";
                            modifiedString += "\r\n\t\t<prop>http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/" + fields[i] + "</prop>";
                            modifiedString += "\r\n\t\t<type>string</type>";
                            modifiedString += "\r\n\t\t<width>10</width>";
                            modifiedString += "\r\n\t\t<style>padding-left:3px;;text-align:right</style>";
                            modifiedString += "\r\n\t</column>";
                            modified = true;
                        }
                    }
                    // The splice uses the index taken from the lowercased copy, which lines up
                    // because both strings have the same length.
                    if (modified)
                        viewXml = viewXml.Substring(0, insertIndex) + modifiedString + viewXml.Substring(insertIndex);
                }
                if (modified)
                {
                    tv.XML = viewXml;

                    // destroying CurrentView (tv) after setting tv.XML and tv.Save() will NOT save view changes to outlook message store
                    // thus, it is critical to call tv.Save() then tv.Apply()
                    tv.Save();
                    tv.Apply();
                }
            }
            catch (System.Exception e)
            {
                SafeLog.I.Error(e);
            }
            finally
            {
                // Only the view is released; the explorer returned by ActiveExplorer() is not kept
                // in a variable.
                if (tv != null && Marshal.IsComObject(tv))
                    Marshal.ReleaseComObject(tv);
            }
        }

        /// <summary>
        /// Recognises a signature attachment by an exact, case-sensitive display name or by a
        /// file-name suffix. For example, "report.sig.omf" matches through the ".sig.omf" suffix.
        /// DecryptNow repeats the same four tests inline rather than calling this.
        /// </summary>
        public static bool IsSignature(Redemption.RDOAttachment attachment)
        {
            return          (attachment.DisplayName == "OMP.sig"
                        ||   attachment.DisplayName == "sig.omf"
                        ||   attachment.FileName.EndsWith(".OMP.sig.bpg")
                        ||   attachment.FileName.EndsWith(".sig.omf")
                   );
        }

        /// <summary>
        /// Encrypted-attachment test with the same shape as IsSignature: two exact display names or
        /// two file-name suffixes, all case-sensitive.
        /// </summary>
        public static bool IsEncrypted(Redemption.RDOAttachment attachment)
        {
            return (attachment.DisplayName == "OMP.enc"
                        || attachment.DisplayName == "enc.omf"
                        || attachment.FileName.EndsWith(".OMP.enc.bpg")
                        || attachment.FileName.EndsWith(".enc.omf")
                   );
        }

        /// <summary>
        /// Builds the path where a decrypted attachment is written, always inside folderPath.
        /// GetFileName drops any directory part, so "..\\x.txt" becomes "x.txt". A blank name, ".",
        /// or ".." is replaced by a random name. The folder is normalised to end in one separator.
        /// A result that falls outside that folder, or equals it, is replaced by a random file name
        /// in the folder.
        /// </summary>
        private static string GetAttachmentFilePath(string folderPath, string displayName)
        {
            string fileName = Path.GetFileName(displayName ?? String.Empty);
            if (String.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                fileName = Path.GetRandomFileName();
            // The trailing separator makes the prefix check exact, so a folder "T\\a1" is not
            // matched by a sibling like "T\\a10".
            string fullFolder = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullFolder, fileName));
            // The comparison ignores case, matching how Windows paths compare.
            if (!fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= fullFolder.Length)
                fullPath = Path.Combine(fullFolder, Path.GetRandomFileName());
            return fullPath;
        }

        /// <summary>
        /// Decrypts a SafeMailItem in place. It takes the bytes of an encrypted attachment, has
        /// OMPClient decrypt them for the account address, and writes the decrypted attachments and
        /// body back onto both items. Returns true only after a successful decryption, when both
        /// items have been saved. With no encrypted attachment, or with DoDecrypt off, nothing
        /// changes and the result is false. disposeSitem stays false here, so the caller's
        /// SafeMailItem is never released by this overload.
        /// </summary>
        public static bool DecryptNow(MailItem mail, SafeMailItem sitem)
        {
            bool disposeSitem = false;
            Redemption.Attachments redAttachments = sitem.Attachments;
            try
            {
                bool modified = false;
                // The Message-ID, sender address and the other locals declared before the loop do
                // not take part in the decryption that follows.
                string msgId = GetMessageID(sitem);
                string email = mail.SenderEmailAddress;
                OlAccountType email_AccountType;
                // GetAccountEmail also reports the account type, which decides below whether the
                // original attachments are deleted.
                string account_email = ThisAddIn.GetAccountEmail(mail, sitem, out email_AccountType);

                // look for encrypted attachment
                bool isDecrypted = false;
                String newSubject = null;
                String newBody = null;
                int newFormat = 0;
                byte[] encBytes = null;
                byte[] sigBytes = null;
                int numAttachments = redAttachments.Count;
                // Attachments are indexed from 1. Signature attachments are recognised and left
                // alone. Encrypted ones are read only when DoDecrypt is on. If several match, the
                // bytes of the last one are kept.
                for (int i = 1; i <= redAttachments.Count; i++)
                {
                    Redemption.Attachment redAttachment = redAttachments[i];
                    if(redAttachment.DisplayName == "OMP.sig"
                        || redAttachment.DisplayName == "sig.omf"
                        || redAttachment.FileName.EndsWith(".OMP.sig.bpg")
                        || redAttachment.FileName.EndsWith(".sig.omf")
                    )
                    {
                        // could do some sort of quick validation here, but we will rely on server validation
                    }
                    else if (redAttachment.DisplayName == "OMP.enc"
                        || redAttachment.DisplayName == "enc.omf"
                        || redAttachment.FileName.EndsWith(".OMP.enc.bpg")
                        || redAttachment.FileName.EndsWith(".enc.omf")
                    )
                    {
                        if (ConfigHandler.DoDecrypt)
                        {
                            encBytes = redAttachment.AsArray as byte[];
                        }
                    }
                    // Each attachment wrapper is released on every pass, whether or not it
                    // matched.
                    if (redAttachment != null && Marshal.IsComObject(redAttachment))
                        Marshal.ReleaseComObject(redAttachment);
                }

                // only auto decrypt if found (tracking decryption attempts might not be wanted)
                bool foundIrmEncrypted = false;
                bool decryptAttempt = true;
                // Decryption runs only when encrypted bytes were captured, so ordinary mail never
                // reaches OMPClient.
                if (encBytes != null)
                {
                    foundIrmEncrypted = true;
                    decryptAttempt = false;

                    OMPClient ompClient = new OMPClient();
                    String intermediateFile;
                    // The account address is passed as both addresses. intermediateFile comes back
                    // from the client and is recorded in X-om-enc-path either way.
                    EmailStorage email_decryptedStorage = ompClient.DecryptMessage(account_email, account_email, encBytes, out intermediateFile);
                    if (email_decryptedStorage != null)
                    {
                        decryptAttempt = true;

                        // remove previous attachments from originating Outlook MailItem (.Open or .GetInspector will cause these files to be locked until explicitly removed)
                        try
                        {
                            // Only IMAP accounts have every existing attachment removed. For other
                            // account types, the decrypted attachments are added alongside the
                            // originals, including the encrypted one. A failure while deleting is
                            // logged and the method goes on to add attachments.
                            if (email_AccountType == OlAccountType.olImap)
                            {
                                // Deleting always takes item 1 because the collection shifts down
                                // after each delete, so the loop ends once Count reaches 0.
                                while (redAttachments.Count > 0)
                                {
                                    Redemption.Attachment ra = redAttachments.Item(1);
                                    ra.Delete();
                                    if (ra != null && Marshal.IsComObject(ra))
                                        Marshal.ReleaseComObject(ra);
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.I.Error(e);
                        }

                        // add decrypted attachments back
                        if (email_decryptedStorage.Attachments != null && email_decryptedStorage.Attachments.Any())
                        {
                            foreach (AttachmentStorage attachment in email_decryptedStorage.Attachments)
                            {
                                // Every decrypted attachment gets its own random temp subfolder.
                                // Two attachments with the same display name therefore never
                                // overwrite each other's file.
                                String subDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                String nestedDecryptedPath = GetAttachmentFilePath(subDirPath, attachment.DisplayName);
                                // reuse / create sub-directory path to prevent unintentional deleton!
                                if (!Directory.Exists(subDirPath))
                                    Directory.CreateDirectory(subDirPath);

                                // The file is written before being attached, since Attachments.Add
                                // reads from the path.
                                FileUtilities.I.Write2BinaryFile(attachment.Bytes, nestedDecryptedPath);

                                Redemption.Attachment addedAttachment = redAttachments.Add(nestedDecryptedPath, System.Type.Missing, System.Type.Missing, attachment.DisplayName);
                                if (addedAttachment != null && Marshal.IsComObject(addedAttachment))
                                    Marshal.ReleaseComObject(addedAttachment);
                            }
                        }
                        // Format is compared with OlBodyFormat values below, so the body is
                        // applied in the form the decrypted message declares.
                        newFormat = email_decryptedStorage.Format;
                        newBody = email_decryptedStorage.Body;
                        isDecrypted = true;

                        sitem.Body = newBody;
                        // Records the account address, the path and "True" for decrypted. On the
                        // failure branch below, the item is still marked encrypted, X-om-decrypted
                        // is left as it was, and nothing is saved.
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, true, addColumns: true);
                    }
                    else
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, false, addColumns: true);
                }
                // Only a successful decryption reaches the body rewrite and the saves.
                if (isDecrypted)
                {
                    if (newSubject != null)
                        sitem.Item.Subject = newSubject;

                    if (newBody != null)
                    {
                        // When a signature string is present, plain text gets it appended after
                        // CRLF. HTML gets it inserted before the first "</body>" (or "</ body"),
                        // with each line in its own div inside one grey bordered div. If HTML has
                        // no closing body tag, it is appended after CRLF instead.
                        string signature = "";
                        // The format is set on the Redemption item first and then on the Outlook
                        // item in each case, so the two stay consistent.
                        sitem.Item.BodyFormat = newFormat;
                        switch (newFormat)
                        {
                            case (int)OlBodyFormat.olFormatPlain:
                                if (!String.IsNullOrWhiteSpace(signature))
                                    newBody = newBody + "\r\n" + signature;
                                sitem.Body = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatPlain;
                                mail.Body = newBody;
                                break;
                            case (int)OlBodyFormat.olFormatHTML:
                                if (!String.IsNullOrWhiteSpace(signature))
                                {
                                    var lower = newBody.ToLower();
                                    int index = lower.IndexOf("</body>");
                                    if (index < 0)
                                        index = lower.IndexOf("</ body");
                                    if (index < 0)
                                        newBody = newBody + "\r\n" + signature;
                                    else
                                    {
                                        signature = String.Join("", signature.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>").ToArray());
                                        newBody = newBody.Substring(0, index) + "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" + signature + "</div>" + newBody.Substring(index);
                                    }
                                }
                                sitem.Item.HTMLBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatHTML;
                                mail.HTMLBody = newBody;
                                break;
                            // The decrypted body string is written as RTF to the Redemption item
                            // and, as ASCII bytes, to the Outlook item. Encoding.ASCII turns every
                            // non-ASCII character into '?'.
                            case (int)OlBodyFormat.olFormatRichText:
                                sitem.RTFBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatRichText;
                                mail.RTFBody = System.Text.Encoding.ASCII.GetBytes(newBody);
                                break;
                            case (int)OlBodyFormat.olFormatUnspecified:
                            default:
                                sitem.Body = newBody;
                                break;
                        }
                    }

                    // Saving the Redemption item first and then the Outlook mail persists the
                    // properties, attachments and body written through both objects.
                    sitem.Item.Save();
                    mail.Save();
                    modified = true;
                }
                return modified;
            }
            finally
            {
                // Always releases the attachments collection this method obtained. The item itself
                // is released only when disposeSitem is true.
                if (redAttachments != null && Marshal.IsComObject(redAttachments))
                    Marshal.ReleaseComObject(redAttachments);
                if (disposeSitem && sitem != null && Marshal.IsComObject(sitem))
                    Marshal.ReleaseComObject(sitem);
            }
        }

        /// <summary>
        /// Like the SafeMailItem overload, but it works on an RDOMail, which is created from the
        /// Outlook mail when none is passed. After saving, it stamps an x-om-olrecvd header and
        /// starts a worker thread that finds the saved mail again by Message-ID and received time,
        /// then shows the form region for it. Returns true only when decryption succeeded.
        /// </summary>
        public static bool DecryptNow(MailItem mail, RDOMail sitem = null)
        {
            bool disposeSitem = false;
            if (sitem == null)
            {
                // A new RDOSession shares Outlook's MAPI session through MAPIOBJECT, so the
                // RDOMail obtained refers to the same stored item. The session, namespace,
                // application and MAPI object are released right after conversion. The RDOMail is
                // released in the finally block because disposeSitem is set.
                RDOSession session = RedemptionLoader.new_RDOSession();
                Microsoft.Office.Interop.Outlook.Application application = mail.Application;
                Microsoft.Office.Interop.Outlook.NameSpace namespace1 = application.Session;
                var mapiObject = namespace1.MAPIOBJECT;

                session.MAPIOBJECT = mapiObject;
                sitem = (RDOMail)session.GetRDOObjectFromOutlookObject(mail);
                disposeSitem = true;

                if (mapiObject != null && Marshal.IsComObject(mapiObject))
                    Marshal.ReleaseComObject(mapiObject);
                if (namespace1 != null && Marshal.IsComObject(namespace1))
                    Marshal.ReleaseComObject(namespace1);
                if (application != null && Marshal.IsComObject(application))
                    Marshal.ReleaseComObject(application);
                if (session != null && Marshal.IsComObject(session))
                    Marshal.ReleaseComObject(session);
            }

            // From here to the body switch, the steps match the SafeMailItem overload: scan,
            // decrypt, swap attachments, write the body and record the encryption headers.
            Redemption.RDOAttachments redAttachments = sitem.Attachments;
            try
            {
                bool modified = false;
                string msgId = GetMessageID(sitem);
                string email = mail.SenderEmailAddress;
                OlAccountType email_AccountType;
                string account_email = ThisAddIn.GetAccountEmail(mail, sitem, out email_AccountType);

                // look for encrypted attachment
                bool isDecrypted = false;
                String newSubject = null;
                String newBody = null;
                int newFormat = 0;
                byte[] encBytes = null;
                byte[] sigBytes = null;
                int numAttachments = redAttachments.Count;
                // Same attachment scan: signature files are skipped, and the last encrypted
                // attachment wins when DoDecrypt is on.
                for (int i = 1; i <= redAttachments.Count; i++)
                {
                    RDOAttachment redAttachment = redAttachments[i];
                    if (redAttachment.DisplayName == "OMP.sig"
                       || redAttachment.DisplayName == "sig.omf"
                       || redAttachment.FileName.EndsWith(".OMP.sig.bpg")
                       || redAttachment.FileName.EndsWith(".sig.omf")
                   )
                    {
                        // could do some sort of quick validation here, but we will rely on server validation
                    }
                    else if (redAttachment.DisplayName == "OMP.enc"
                        || redAttachment.DisplayName == "enc.omf"
                        || redAttachment.FileName.EndsWith(".OMP.enc.bpg")
                        || redAttachment.FileName.EndsWith(".enc.omf")
                    )
                    {
                        if (ConfigHandler.DoDecrypt)
                        {
                            encBytes = redAttachment.AsArray as byte[];
                        }
                    }
                    if (redAttachment != null && Marshal.IsComObject(redAttachment))
                        Marshal.ReleaseComObject(redAttachment);
                }

                // only auto decrypt if found (tracking decryption attempts might not be wanted)
                bool foundIrmEncrypted = false;
                bool decryptAttempt = true;
                if (encBytes != null)
                {
                    foundIrmEncrypted = true;
                    decryptAttempt = false;

                    OMPClient ompClient = new OMPClient();
                    String intermediateFile;
                    // The account address is used as both addresses, as in the other overloads.
                    EmailStorage email_decryptedStorage = ompClient.DecryptMessage(account_email, account_email, encBytes, out intermediateFile);
                    if (email_decryptedStorage != null)
                    {
                        decryptAttempt = true;

                        // remove previous attachments from originating Outlook MailItem (.Open or .GetInspector will cause these files to be locked until explicitly removed)
                        try
                        {
                            if (email_AccountType == OlAccountType.olImap)
                            {
                                // Same IMAP-only removal loop, always deleting item 1 until the
                                // collection is empty.
                                while (redAttachments.Count > 0)
                                {
                                    RDOAttachment ra = redAttachments.Item(1);
                                    ra.Delete();
                                    if (ra != null && Marshal.IsComObject(ra))
                                        Marshal.ReleaseComObject(ra);
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.I.Error(e);
                        }

                        // add decrypted attachments back
                        if (email_decryptedStorage.Attachments != null && email_decryptedStorage.Attachments.Any())
                        {
                            foreach (AttachmentStorage attachment in email_decryptedStorage.Attachments)
                            {
                                // One random temp subfolder per attachment, so equal display names
                                // do not collide.
                                String subDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                String nestedDecryptedPath = GetAttachmentFilePath(subDirPath, attachment.DisplayName);
                                // reuse / create sub-directory path to prevent unintentional deleton!
                                if (!Directory.Exists(subDirPath))
                                    Directory.CreateDirectory(subDirPath);

                                FileUtilities.I.Write2BinaryFile(attachment.Bytes, nestedDecryptedPath);

                                RDOAttachment addedAttachment = redAttachments.Add(nestedDecryptedPath, System.Type.Missing, System.Type.Missing, attachment.DisplayName);
                                if (addedAttachment != null && Marshal.IsComObject(addedAttachment))
                                    Marshal.ReleaseComObject(addedAttachment);
                            }
                        }
                        newFormat = email_decryptedStorage.Format;
                        newBody = email_decryptedStorage.Body;
                        isDecrypted = true;

                        sitem.Body = newBody;
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, true, addColumns: true);
                    }
                    else
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, false, addColumns: true);
                }
                if (isDecrypted)
                {
                    if (newSubject != null)
                        sitem.Subject = newSubject;

                    if (newBody != null)
                    {
                        string signature = "";
                        // RDOMail takes the body format directly, without going through an Item
                        // wrapper as the SafeMailItem overload does.
                        sitem.BodyFormat = newFormat;
                        switch (newFormat)
                        {
                            case (int)OlBodyFormat.olFormatPlain:
                                if (!String.IsNullOrWhiteSpace(signature))
                                    newBody = newBody + "\r\n" + signature;
                                sitem.Body = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatPlain;
                                mail.Body = newBody;
                                break;
                            case (int)OlBodyFormat.olFormatHTML:
                                if (!String.IsNullOrWhiteSpace(signature))
                                {
                                    var lower = newBody.ToLower();
                                    int index = lower.IndexOf("</body>");
                                    if (index < 0)
                                        index = lower.IndexOf("</ body");
                                    if (index < 0)
                                        newBody = newBody + "\r\n" + signature;
                                    else
                                    {
                                        signature = String.Join("", signature.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>").ToArray());
                                        newBody = newBody.Substring(0, index) + "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" + signature + "</div>" + newBody.Substring(index);
                                    }
                                }
                                sitem.HTMLBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatHTML;
                                mail.HTMLBody = newBody;
                                break;
                            case (int)OlBodyFormat.olFormatRichText:
                                sitem.RTFBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatRichText;
                                // Non-ASCII characters become '?' in the Outlook RTF bytes.
                                mail.RTFBody = System.Text.Encoding.ASCII.GetBytes(newBody);
                                break;
                            case (int)OlBodyFormat.olFormatUnspecified:
                            default:
                                sitem.Body = newBody;
                                break;
                        }
                    }

                    System.IO.StreamWriter logFile = null;
                    // The identifier from GetDictVal is passed to both FindHeader and SetHeader,
                    // and the log writer is null for both calls.
                    string ident = Globals.ThisAddIn.GetDictVal(ref mail);
                    string msgID = Globals.ThisAddIn.FindHeader("Message-ID", mail, ident, logFile);
                    // Message-ID, received time and parent folder are captured before saving. The
                    // worker thread uses them as its search key, since it does not hold the mail
                    // reference.
                    DateTime recTime = mail.ReceivedTime;
                    var fold = (Microsoft.Office.Interop.Outlook.Folder)mail.Parent;
                    // The received time is stored as culture-formatted text. Setting it before the
                    // saves lets it persist with the rest of the changes.
                    Globals.ThisAddIn.SetHeader("x-om-olrecvd", ref mail, mail.ReceivedTime.ToString(), ident, logFile);
                    sitem.Save();
                    mail.Save();

                    // The thread runs the search itself, as its own new dispatcher would (Mono's
                    // Invoke runs it and never returns).
                    System.Threading.Thread t = new System.Threading.Thread(delegate ()
                    {
                        new System.Action(delegate ()
                        {
                            System.IO.StreamWriter _logFile = null;
                            Microsoft.Office.Interop.Outlook.MailItem _mail = null;

                            // The search is retried up to 10000 times with a 10 ms sleep after
                            // each attempt. That is at least about 100 seconds when the mail is
                            // never found. Start and end of the date range are both the captured
                            // received time.
                            int maxiters = 10000;
                            int iters = 0;
                            while (_mail == null && iters < maxiters)
                            {
                                _mail = Globals.ThisAddIn.MailByMessageIDAndDateRange(msgID, recTime, recTime, fold, _logFile);
                                iters++;
                                System.Threading.Thread.Sleep(10);
                            }

                            if (_mail != null)
                            {
                                // Runs on the worker thread, not on Outlook's UI thread, once the
                                // saved mail is found.
                                MailViewRegion.DoFormRegionShowing(_mail, _logFile);
                            }
                        }).Invoke();
                    });
                    // A new Thread is a foreground thread by default and is not joined. The method
                    // returns at once, while the search keeps running until it finds the mail or
                    // exhausts its attempts.
                    t.Start();

                    modified = true;
                }
                return modified;
            }
            finally
            {
                if (redAttachments != null && Marshal.IsComObject(redAttachments))
                    Marshal.ReleaseComObject(redAttachments);
                // Releases the RDOMail only when this method created it.
                if (disposeSitem && sitem != null && Marshal.IsComObject(sitem))
                    Marshal.ReleaseComObject(sitem);
            }
        }

        /// <summary>
        /// Same flow as the RDOMail overload without ref parameters, with two differences. When
        /// sitem arrives null, the RDOMail created here is assigned to the caller's variable and
        /// then released in the finally block. With saveHere false, the two Save calls are skipped
        /// and the caller must save both items, yet the header stamp and the background search
        /// still happen.
        /// </summary>
        public static bool DecryptNow(ref MailItem mail, ref RDOMail sitem, bool saveHere = true)
        {
            bool disposeSitem = false;
            if (sitem == null)
            {
                RDOSession session = RedemptionLoader.new_RDOSession();
                Microsoft.Office.Interop.Outlook.Application application = mail.Application;
                Microsoft.Office.Interop.Outlook.NameSpace namespace1 = application.Session;
                var mapiObject = namespace1.MAPIOBJECT;

                session.MAPIOBJECT = mapiObject;
                // Through ref, the caller's variable now holds this RDOMail, and disposeSitem
                // makes the finally block release it.
                sitem = (RDOMail)session.GetRDOObjectFromOutlookObject(mail);
                disposeSitem = true;

                if (mapiObject != null && Marshal.IsComObject(mapiObject))
                    Marshal.ReleaseComObject(mapiObject);
                if (namespace1 != null && Marshal.IsComObject(namespace1))
                    Marshal.ReleaseComObject(namespace1);
                if (application != null && Marshal.IsComObject(application))
                    Marshal.ReleaseComObject(application);
                if (session != null && Marshal.IsComObject(session))
                    Marshal.ReleaseComObject(session);
            }

            // The scan, decryption, attachment swap and body rewrite below match the other RDOMail
            // overload step for step.
            Redemption.RDOAttachments redAttachments = sitem.Attachments;
            try
            {
                bool modified = false;
                string msgId = GetMessageID(sitem);
                string email = mail.SenderEmailAddress;
                OlAccountType email_AccountType;
                string account_email = ThisAddIn.GetAccountEmail(mail, sitem, out email_AccountType);

                // look for encrypted attachment
                bool isDecrypted = false;
                String newSubject = null;
                String newBody = null;
                int newFormat = 0;
                byte[] encBytes = null;
                byte[] sigBytes = null;
                int numAttachments = redAttachments.Count;
                for (int i = 1; i <= redAttachments.Count; i++)
                {
                    RDOAttachment redAttachment = redAttachments[i];
                    if (redAttachment.DisplayName == "OMP.sig"
                       || redAttachment.DisplayName == "sig.omf"
                       || redAttachment.FileName.EndsWith(".OMP.sig.bpg")
                       || redAttachment.FileName.EndsWith(".sig.omf")
                   )
                    {
                        // could do some sort of quick validation here, but we will rely on server validation
                    }
                    else if (redAttachment.DisplayName == "OMP.enc"
                        || redAttachment.DisplayName == "enc.omf"
                        || redAttachment.FileName.EndsWith(".OMP.enc.bpg")
                        || redAttachment.FileName.EndsWith(".enc.omf")
                    )
                    {
                        if (ConfigHandler.DoDecrypt)
                        {
                            encBytes = redAttachment.AsArray as byte[];
                        }
                    }
                    if (redAttachment != null && Marshal.IsComObject(redAttachment))
                        Marshal.ReleaseComObject(redAttachment);
                }

                // only auto decrypt if found (tracking decryption attempts might not be wanted)
                bool foundIrmEncrypted = false;
                bool decryptAttempt = true;
                if (encBytes != null)
                {
                    foundIrmEncrypted = true;
                    decryptAttempt = false;

                    OMPClient ompClient = new OMPClient();
                    String intermediateFile;
                    // The account address is passed as both addresses to the decrypt call.
                    EmailStorage email_decryptedStorage = ompClient.DecryptMessage(account_email, account_email, encBytes, out intermediateFile);
                    if (email_decryptedStorage != null)
                    {
                        decryptAttempt = true;

                        // remove previous attachments from originating Outlook MailItem (.Open or .GetInspector will cause these files to be locked until explicitly removed)
                        try
                        {
                            if (email_AccountType == OlAccountType.olImap)
                            {
                                while (redAttachments.Count > 0)
                                {
                                    RDOAttachment ra = redAttachments.Item(1);
                                    ra.Delete();
                                    if (ra != null && Marshal.IsComObject(ra))
                                        Marshal.ReleaseComObject(ra);
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.I.Error(e);
                        }

                        // add decrypted attachments back
                        if (email_decryptedStorage.Attachments != null && email_decryptedStorage.Attachments.Any())
                        {
                            foreach (AttachmentStorage attachment in email_decryptedStorage.Attachments)
                            {
                                String subDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                String nestedDecryptedPath = GetAttachmentFilePath(subDirPath, attachment.DisplayName);
                                // reuse / create sub-directory path to prevent unintentional deleton!
                                if (!Directory.Exists(subDirPath))
                                    Directory.CreateDirectory(subDirPath);

                                FileUtilities.I.Write2BinaryFile(attachment.Bytes, nestedDecryptedPath);

                                RDOAttachment addedAttachment = redAttachments.Add(nestedDecryptedPath, System.Type.Missing, System.Type.Missing, attachment.DisplayName);
                                if (addedAttachment != null && Marshal.IsComObject(addedAttachment))
                                    Marshal.ReleaseComObject(addedAttachment);
                            }
                        }
                        newFormat = email_decryptedStorage.Format;
                        newBody = email_decryptedStorage.Body;
                        isDecrypted = true;

                        sitem.Body = newBody;
                        // Records success with the account address and path; the else branch
                        // records an attempt without setting X-om-decrypted.
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, true, addColumns: true);
                    }
                    else
                        AddEncryptedProperties(mail, sitem, account_email, intermediateFile, false, addColumns: true);
                }
                // Only a successful decryption reaches the body rewrite, the header stamp and the
                // background search.
                if (isDecrypted)
                {
                    if (newSubject != null)
                        sitem.Subject = newSubject;

                    if (newBody != null)
                    {
                        string signature = "";
                        sitem.BodyFormat = newFormat;
                        switch(newFormat)
                        {
                            case (int)OlBodyFormat.olFormatPlain:
                                if(!String.IsNullOrWhiteSpace(signature))
                                    newBody = newBody + "\r\n" + signature;
                                sitem.Body = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatPlain;
                                mail.Body = newBody;
                                break;
                            case (int)OlBodyFormat.olFormatHTML:
                                if (!String.IsNullOrWhiteSpace(signature))
                                {
                                    var lower = newBody.ToLower();
                                    int index = lower.IndexOf("</body>");
                                    if (index < 0)
                                        index = lower.IndexOf("</ body");
                                    if (index < 0)
                                        newBody = newBody + "\r\n" + signature;
                                    else
                                    {
                                        signature = String.Join("", signature.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>").ToArray());
                                        newBody = newBody.Substring(0, index) + "<div style='background-color: rgba(200,200,200,0.5); margin: 5px; padding: 0px; border-top: 1px solid #CCCCCC; border-bottom: 1px solid #CCCCCC; font-family: Calibri, sans-serif;'>" + signature + "</div>" + newBody.Substring(index);
                                    }
                                }
                                sitem.HTMLBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatHTML;
                                mail.HTMLBody = newBody;
                                break;
                            case (int)OlBodyFormat.olFormatRichText:
                                sitem.RTFBody = newBody;
                                mail.BodyFormat = OlBodyFormat.olFormatRichText;
                                mail.RTFBody = System.Text.Encoding.ASCII.GetBytes(newBody);
                                break;
                            case (int)OlBodyFormat.olFormatUnspecified:
                            default:
                                sitem.Body = newBody;
                                break;
                        }
                    }

                    System.IO.StreamWriter logFile = null;
                    string ident = Globals.ThisAddIn.GetDictVal(ref mail);
                    string msgID = Globals.ThisAddIn.FindHeader("Message-ID", mail, ident, logFile);
                    DateTime recTime = mail.ReceivedTime;
                    var fold = (Microsoft.Office.Interop.Outlook.Folder)mail.Parent;
                    Globals.ThisAddIn.SetHeader("x-om-olrecvd", ref mail, mail.ReceivedTime.ToString(), ident, logFile);
                    // When false, nothing here is saved, and the background search may run before
                    // the caller saves the item.
                    if (saveHere)
                    {
                        sitem.Save();
                        mail.Save();
                    }

                    // The thread runs the search itself, as its own new dispatcher would (Mono's
                    // Invoke runs it and never returns).
                    System.Threading.Thread t = new System.Threading.Thread(delegate ()
                    {
                        new System.Action(delegate ()
                        {
                            System.IO.StreamWriter _logFile = null;
                            Microsoft.Office.Interop.Outlook.MailItem _mail = null;

                            // Same polling limits: 10000 attempts, 10 ms apart, on a foreground
                            // thread that is not joined.
                            int maxiters = 10000;
                            int iters = 0;
                            while (_mail == null && iters < maxiters)
                            {
                                _mail = Globals.ThisAddIn.MailByMessageIDAndDateRange(msgID, recTime, recTime, fold, _logFile);
                                iters++;
                                System.Threading.Thread.Sleep(10);
                            }

                            if (_mail != null)
                            {
                                MailViewRegion.DoFormRegionShowing(_mail, _logFile);
                            }
                        }).Invoke();
                    });
                    // Started after the optional save, so the search begins regardless of
                    // saveHere.
                    t.Start();

                    modified = true;
                }
                return modified;
            }
            finally
            {
                // Same cleanup: the attachments collection always, and the item only when it was
                // created here.
                if (redAttachments != null && Marshal.IsComObject(redAttachments))
                    Marshal.ReleaseComObject(redAttachments);
                if (disposeSitem && sitem != null && Marshal.IsComObject(sitem))
                    Marshal.ReleaseComObject(sitem);
            }
        }

        /// <summary>
        /// Maps each OlBodyFormat value to its own integer, so the result equals the cast of the
        /// input. Any value outside the four listed falls through to the unspecified format.
        /// </summary>
        public static int GetRDOBodyFmt(OlBodyFormat olfmt)
        {
            switch(olfmt)
            {
                case OlBodyFormat.olFormatHTML:
                    return (int)OlBodyFormat.olFormatHTML;
                case OlBodyFormat.olFormatPlain:
                    return (int)OlBodyFormat.olFormatPlain;
                case OlBodyFormat.olFormatRichText:
                    return (int)OlBodyFormat.olFormatRichText;
                case OlBodyFormat.olFormatUnspecified:
                    return (int)OlBodyFormat.olFormatUnspecified;
            }
            return (int)OlBodyFormat.olFormatUnspecified;
        }

        /// <summary>
        /// Returns the footer text cached in ConfigHandler and refetches it from OMPClient when the
        /// cache is blank or its last fetch time plus the expiry lies in the past. The fetched
        /// value and the current time are written back even when the answer is empty. A blank cache
        /// therefore triggers a new fetch on every call. The result is never null; whitespace-only
        /// text comes back as an empty string.
        /// </summary>
        public static string GetFooterMessage(string email)
        {
            string footerMessage = ConfigHandler.FooterMessage;
            if (string.IsNullOrWhiteSpace(footerMessage) || ConfigHandler.FooterMessageLastAskTime + ConfigHandler.FooterMessageExpirationTime < DateTime.Now)
            {
                // Each refresh creates a new OMPClient and passes the caller's e-mail address.
                footerMessage = new OMPClient().GetFooterMessage(email: email);
                ConfigHandler.FooterMessage = footerMessage;
                ConfigHandler.FooterMessageLastAskTime = DateTime.Now;
            }
            if (string.IsNullOrWhiteSpace(footerMessage))
                footerMessage = "";
            return footerMessage;
        }

        /// <summary>
        /// Same caching rule as GetFooterMessage, applied to the encrypted-message text and its own
        /// timestamp and expiry settings in ConfigHandler.
        /// </summary>
        public static string GetEncryptedMessage(string email)
        {
            string encryptedMessage = ConfigHandler.EncryptedMessage;
            // Refetched when blank or when the last fetch time plus the expiry is earlier than
            // now.
            if (string.IsNullOrWhiteSpace(encryptedMessage) || ConfigHandler.EncryptedMessageLastAskTime + ConfigHandler.EncryptedMessageExpirationTime < DateTime.Now)
            {
                encryptedMessage = new OMPClient().GetEncryptedMessage(email: email);
                ConfigHandler.EncryptedMessage = encryptedMessage;
                ConfigHandler.EncryptedMessageLastAskTime = DateTime.Now;
            }
            // Null or whitespace-only text from the client becomes an empty string.
            if (string.IsNullOrWhiteSpace(encryptedMessage))
                encryptedMessage = "";
            return encryptedMessage;
        }
    }
}
