/*
 * Reads and writes Internet mail headers on Outlook items, and edits their category lists. A
 * header read first looks up a named string property through Redemption's RDO layer, keyed by the
 * fixed property-set GUID and the header name. If that is blank, it scans the raw transport-header
 * block line by line. Last, it tries headerDict, an in-memory cache keyed by a per-mail value and
 * then by the lowercased header name. SetHeader writes both the named property and that cache
 * under headerDictLock, so FindHeader can read back a value set earlier even when the item has no
 * transport headers. FindIP builds on FindHeader and FindHeaders to pick an IPv4 address, and the
 * category methods treat Categories as a comma-separated list compared by whole name.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace SolraTor
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Returns true only when the header named by verified_key_name holds exactly verified_key,
        /// compared case-sensitively. The value comes from the named property or, failing that,
        /// from the transport headers. When a log writer is given, it first logs the mail and its
        /// mailInProcess status before doing any lookup.
        /// </summary>
        public static bool MailVerified(MailItem mail, StreamWriter threadLogFile = null)
        {
            if (threadLogFile != null)
            {
                threadLogFile.WriteLine("[" + DateTime.Now + "]: Checking mail " + mail.EntryID + " " + mail.Subject + " " + mail.ReceivedTime.ToString());

                threadLogFile.Write("[" + DateTime.Now.ToString() + "] Status is ");
                // The status is looked up under the key GetDictVal produces, which is the same
                // kind of key headerDict uses elsewhere in this class.
                string dictVal = Globals.ThisAddIn.GetDictVal(ref mail, threadLogFile);
                if (mailInProcess.TryGetValue(dictVal, out mailInProcStatus stat))
                {
                    threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]" + stat.ToString() + " " + dictVal);
                }
                else threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]" + "not in HT " + dictVal);
            }

            // The RDO session is bound to Outlook's own MAPI session, so the RDO view of the item
            // refers to the same message the caller holds.
            NameSpace nameSpace = mail.Session;
            Redemption.RDOSession rdos = Redemption.RedemptionLoader.new_RDOSession();
            object mapiObj = nameSpace.MAPIOBJECT;
            rdos.MAPIOBJECT = mapiObj;
            Redemption.RDOMail rdoMail = (Redemption.RDOMail)rdos.GetRDOObjectFromOutlookObject(mail);

            // GetIDsFromNames maps the header name to a property ID in the high bits of a tag.
            // OR-ing in 30 (0x1E) sets the type bits: for example, 0x80450000 becomes 0x8045001E.
            int headerTag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", verified_key_name);
            headerTag = headerTag | 30;

            string messageID = rdoMail[headerTag] as string;

            // A blank named property is not treated as final, because the header may only exist in
            // the raw transport headers of a received message.
            if (string.IsNullOrWhiteSpace(messageID))
            {
                Redemption.MAPIUtils mapiUtils = Redemption.RedemptionLoader.new_MAPIUtils();
                mapiUtils.MAPIOBJECT = nameSpace.MAPIOBJECT;
                string allHeaders = (string)mapiUtils.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
                // Without a transport-header block, there is nothing more to search, so the mail
                // counts as unverified.
                if (allHeaders == null) return false;
                // Splitting on CR and LF with empty entries removed turns each physical line,
                // including folded continuation lines, into its own entry.
                string[] strSplit = allHeaders.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < strSplit.Length; i++)
                {
                    string s = strSplit[i];
                    string str2 = s.Trim();
                    // The match is a case-insensitive prefix test on the trimmed line, and the
                    // first matching line wins.
                    if (str2.ToLower().StartsWith(verified_key_name.ToLower()))
                    {
                        // This skips the name and the one character after it (the colon), then
                        // trims any space before the value.
                        messageID = str2.Substring(verified_key_name.Length + 1).Trim();
                        break;
                    }
                }
            }

            if (threadLogFile != null)
                threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]Looking for " + verified_key + "; got " + messageID);

            // A value that is still blank, or that differs from verified_key in any character or
            // case, makes the mail unverified.
            if (string.IsNullOrWhiteSpace(messageID) || messageID != verified_key)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This overload uses tag type 30 and passes through the cache key and log.
        /// </summary>
        public dynamic FindHeader(string header, MailItem mail, string dictval = null, StreamWriter threadLogFile = null) {
            return FindHeader(header, mail, 30, dictval, threadLogFile);
        }
        /// <summary>
        /// Returns a string: the named-property value, the value parsed from the transport headers,
        /// or the headerDict entry, in that order of preference. It returns null when there are no
        /// transport headers and no cached entry, and an empty string when every source is blank.
        /// </summary>
        public dynamic FindHeader(string header, MailItem mail, int tagid, string dictval, StreamWriter threadLogFile = null)
        {
            try
            {
                // This uses the add-in's session rather than mail.Session, unlike MailVerified.
                NameSpace nameSpace = Application.Session;
                Redemption.RDOSession rdos = Redemption.RedemptionLoader.new_RDOSession();
                object mapiObj = nameSpace.MAPIOBJECT;
                rdos.MAPIOBJECT = mapiObj;
                string messageID = "";

                try
                {
                    Redemption.RDOMail rdoMail;
                    try
                    {
                        rdoMail = (Redemption.RDOMail)rdos.GetRDOObjectFromOutlookObject(mail);
                    }
                    catch (System.ExecutionEngineException)
                    {
                        // On ExecutionEngineException, it waits 100 ms and retries through the
                        // shorter overload. The retry therefore always uses tag type 30 and no
                        // log, whatever tagid and threadLogFile were passed.
                        Thread.Sleep(100);
                        return FindHeader(header, mail, dictval);
                    }

                    // The logged tag is the raw ID from GetIDsFromNames, before the type bits are
                    // OR-ed in.
                    int headerTag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
                    if (threadLogFile != null) threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "][" + DateTime.Now.ToString() + "]tag for " + header + ":" + headerTag.ToString("X10"));

                    headerTag = headerTag | tagid;

                    // The "as string" cast yields null, not an exception, when the property is
                    // missing or not a string.
                    messageID = rdoMail[headerTag] as string;

                    if (string.IsNullOrWhiteSpace(messageID))
                    {
                        Redemption.MAPIUtils mapiUtils = Redemption.RedemptionLoader.new_MAPIUtils();
                        mapiUtils.MAPIOBJECT = nameSpace.MAPIOBJECT;
                        string allHeaders = (string)mapiUtils.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
                        if (allHeaders == null)
                        {
                            // With no transport headers, the cache is the only remaining source. A
                            // null key, a missing per-mail entry or a missing header name all give
                            // null.
                            if (dictval == null) return null;
                            else
                            {
                                // The lock guards headerDict because SetHeader may fill it from
                                // another thread while this lookup runs.
                                lock (headerDictLock) //should prevent race condition
                                {
                                    if (!headerDict.TryGetValue(dictval, out var dict))
                                    {
                                        return null;
                                    }
                                    if (!dict.TryGetValue(header.ToLower(), out var val))
                                    {
                                        return null;
                                    }

                                    return val;
                                }
                            }
                        }
                        string[] strSplit = allHeaders.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < strSplit.Length; i++)
                        {
                            string s = strSplit[i];

                            if (threadLogFile != null) threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]Line: " + s);
                            string str2 = s.Trim();
                            // This is a prefix test, so the first line whose start matches the
                            // name, case-insensitively, is used.
                            if (str2.ToLower().StartsWith(header.ToLower()))
                            {
                                try
                                {
                                    // This skips the name plus two characters, expecting ": "
                                    // after it. If the line is no longer than that, Substring
                                    // throws, the catch ignores it, and the scan moves on to later
                                    // lines.
                                    messageID = str2.Substring(header.Length + 2).Trim();

                                    break;
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                        }
                    }

                    // A value still blank after both MAPI sources falls back to the cached value
                    // that SetHeader stored for this mail. If nothing is cached, messageID stays
                    // as it was.
                    if (string.IsNullOrWhiteSpace(messageID))
                    {
                        lock (headerDictLock) //should prevent race condition
                        {
                            if (dictval != null)
                            {
                                if (headerDict.ContainsKey(dictval))
                                {
                                    if (headerDict[dictval].TryGetValue(header.ToLower(), out string val))
                                    {
                                        messageID = val;
                                    }
                                }
                            }
                        }
                    }

                    if (threadLogFile != null)
                        threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "][" + DateTime.Now.ToString() + "]Looking for " + header + "; got " + messageID);
                }
                catch (System.ExecutionEngineException)
                {
                }

                // If the inner ExecutionEngineException handler was hit, this returns whatever
                // messageID held at that point, which may still be the initial empty string.
                return messageID;
            }
            catch (System.ExecutionEngineException e)
            {
                // This handler covers failures while setting up the session, and it retries the
                // same way, through the shorter overload.
                Thread.Sleep(100);
                return FindHeader(header, mail, dictval);
            }
        }

        /// <summary>
        /// Returns every occurrence of a header, with its folded continuation lines joined by
        /// single spaces. It returns null when the item has no transport headers and an empty array
        /// when none match.
        /// </summary>
        public string[] FindHeaders(string header, MailItem mail, StreamWriter threadLogFile = null)
        {
            if (threadLogFile != null)
                threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]Now in FindHeaders()");

            NameSpace nameSpace = Application.Session;
            string message = "";
            bool FoundCorrectHeaderLine = false;
            // Each finished value is added at the front, so the array lists occurrences from the
            // last in the block to the first. For Received headers, that puts the hop nearest the
            // sender first.
            LinkedList<string> retVals = new LinkedList<string>();

            Redemption.MAPIUtils mapiUtils = Redemption.RedemptionLoader.new_MAPIUtils();
            mapiUtils.MAPIOBJECT = nameSpace.MAPIOBJECT;
            string allHeaders = (string)mapiUtils.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            if (allHeaders == null) return null;
            // For example, the lines "Received: from a", "  by b", "Received: from c" and
            // "Subject: x" yield ["from c", "from a by b"].
            string[] strSplit = allHeaders.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < strSplit.Length; i++)
            {
                string s = strSplit[i];

                if (threadLogFile != null) threadLogFile.WriteLine("[" + DateTime.Now.ToString() + "]Line: " + s);
                string str2 = s.Trim();

                // Requiring the colon after the name keeps a header such as "Received-SPF" from
                // matching "Received".
                if (str2.ToLower().StartsWith(header.ToLower() + ":"))
                {
                    FoundCorrectHeaderLine = true;
                    // A new occurrence closes the previous one, which has to be saved before
                    // message is overwritten.
                    if (!string.IsNullOrEmpty(message))
                        retVals.AddFirst(message);
                    message = str2.Substring(header.Length + 2).Trim(); //dropping the label on first value

                }
                else
                {
                    //new line starts a new label, so if we're currently inside one, break and return value
                    if (str2.Contains(':'))
                    {
                        // Any line containing a colon counts as the start of another header, so
                        // the open value is saved and collection stops until the next match.
                        FoundCorrectHeaderLine = false;
                        if (!string.IsNullOrEmpty(message))
                            retVals.AddFirst(message);
                        message = "";
                    }
                    else
                    {
                        //part of previous label; append to message
                        if (FoundCorrectHeaderLine)
                        {
                            str2 = str2.Trim(); //trim whitespaces before appending
                            // A line without a colon is treated as a continuation. It is appended
                            // only while inside a matching header and ignored otherwise.
                            message = message + " " + str2;
                        }
                    }
                }

            }
            // The last header block has no following header to end it.
            if (!string.IsNullOrEmpty(message))
                retVals.AddFirst(message);
            return retVals.ToArray();
        }

        /// <summary>
        /// Returns the first address that passes IPHelper.IsReserved's test. It tries
        /// x-originating-ip first, then the "from" part of each Received header in FindHeaders
        /// order. It returns null when nothing qualifies or the item has no transport headers.
        /// </summary>
        public string FindIP(MailItem mail, string dictval, StreamWriter thLogFile = null)
        {
            string ipString = null;

            // FindHeader's full chain applies here, including the headerDict cache for dictval.
            string ip = FindHeader("x-originating-ip", mail, dictval, thLogFile);
            if (!(string.IsNullOrEmpty(ip)) && !(string.IsNullOrEmpty(ip)))
            {
                var matches = Regex.Match(ip, @"[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}");
                for (; matches.Success; matches = matches.NextMatch())
                {
                    ipString = matches.Value;
                }

                if (ipString != null)
                {
                    // An address that fails the IsReserved test is discarded, and the Received
                    // headers are tried instead.
                    if (!OathMail.Client.IPHelper.IsReserved(ipString))
                    {
                        if (thLogFile != null) thLogFile.WriteLine("[" + DateTime.Now.ToString() + "]FindIP(): Returning on first try");
                        return ipString;
                    }
                    ipString = null;
                }
            }

            //If not found, fall back to parsing each hop
            string[] retVals = FindHeaders("Received", mail, thLogFile);
            // FindHeaders returns null only when the transport-header block is missing, so there
            // are no hops to parse.
            if (retVals == null) return null;

            // values is declared outside the loop, so each field's text keeps growing across hops.
            // The newest hop's tokens are always at the end of the accumulated text.
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string s in retVals)
            {
                // Splitting on single spaces gives the keyword tokens the switch recognises. Empty
                // tokens from repeated spaces are skipped by the default case.
                string[] splitVals = s.Split(new char[] { ' ', '\r', '\n' });

                string field = null;

                for (int i = 0; i < splitVals.Length; i++)
                {
                    string curr = splitVals[i];

                    if (thLogFile != null) thLogFile.WriteLine("[" + DateTime.Now.ToString() + "]curr: " + curr);
                    // Keywords must match exactly and in lowercase. Each one switches the field
                    // that the following tokens are appended to, until the next keyword.
                    switch (curr)
                    {
                        case "from":
                            field = curr;
                            break;
                        case "by":
                            field = curr;
                            break;
                        case "via":
                            field = curr;
                            break;
                        case "with":
                            field = curr;
                            break;
                        case "id":
                            field = curr;
                            break;
                        case "for":
                            field = curr;
                            break;
                        case ";":
                            field = curr;
                            break;
                        default:
                            if (field != null && curr != null && !string.IsNullOrEmpty(curr))
                            {
                                bool exists;
                                if (!(exists = values.TryGetValue(field, out string fldval))) fldval = "";

                                fldval = fldval + curr + " ";

                                if (exists) values[field] = fldval;
                                else values.Add(field, fldval);
                            }
                            break;
                    }
                }

                // Only the "from" text is searched for an address. The by, with, id and other
                // fields are collected but not read here.
                if (values.TryGetValue("from", out string from))
                {
                    try
                    {
                        // Because the "from" text accumulates, taking the last match prefers the
                        // address from the newest hop appended. If this hop has none, an earlier
                        // hop's address is found again.
                        var matches = Regex.Match(from, @"[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}");
                        for (; matches.Success; matches = matches.NextMatch())
                        {
                            ipString = matches.Value;
                        }

                        if (ipString != null)
                        {
                            if (!OathMail.Client.IPHelper.IsReserved(ipString)) return ipString;
                            ipString = null;
                        }
                    }
                    catch (System.Exception e)
                    {
                        ipString = null;
                        try { 
                            // If matching throws, the accumulated "from" text is resolved as a
                            // host name and its first address is returned. Any lookup failure, or
                            // an empty address list, is swallowed and the next hop is tried.
                            ipString = Dns.GetHostEntry(from).AddressList[0].ToString();
                            if (ipString != null) return ipString;
                        }
                        catch (System.Exception e1)
                        {
                            ipString = null;
                        }
                    }
                }
            }

            // Reached when neither x-originating-ip nor any Received hop gave a usable address.
            return null;
        }

        /// <param name="color">If it does not exist, set this as the color of the new category</param>
        public void AddCategory(ref MailItem mail, string category, bool addIfNotExist = false, OlCategoryColor color = OlCategoryColor.olCategoryColorBlack)
        {
            try
            {
                // When asked, the category is added to the session's master list with the given
                // color if it is missing there. Any failure in that step is ignored so the tag is
                // still applied to the mail.
                if (addIfNotExist)
                {
                    try
                    {
                        {
                            Categories fromNamespace = Application.Session.Categories;
                            if (fromNamespace[category] == null)
                                fromNamespace.Add(category, color);
                        }
                    }
                    catch { }
                }

                // When Categories is null, "+=" concatenates null with the name and yields just
                // the name.
                if (mail.Categories == null)
                    mail.Categories += category;

                else if (string.IsNullOrEmpty(mail.Categories) || string.IsNullOrWhiteSpace(mail.Categories))
                    mail.Categories += category;

                else
                {
                    // Removing any existing copy first keeps the category from appearing twice.
                    // For example, "A, Trusted, B" plus "Trusted" becomes "A, B, Trusted".
                    mail.Categories = WithoutCategory(mail.Categories, category);

                    mail.Categories += ", " + category;
                }
            }
            catch (System.Exception) { } 
        }

        /// <summary>
        /// Same as AddCategory, except the category is moved or added to the front of the list,
        /// with all errors swallowed.
        /// </summary>
        public void AddCategoryFirst(ref MailItem mail, string category, bool addIfNotExist = false, OlCategoryColor color = OlCategoryColor.olCategoryColorBlack)
        {
            try
            {
                if (addIfNotExist)
                {
                    try
                    {
                        {
                            Categories fromNamespace = Application.Session.Categories;
                            if (fromNamespace[category] == null)
                                fromNamespace.Add(category, color);
                        }
                    }
                    catch { }
                }

                if (mail.Categories == null)
                    mail.Categories += category;

                else if (string.IsNullOrEmpty(mail.Categories) || string.IsNullOrWhiteSpace(mail.Categories))
                    mail.Categories += category;

                else
                {
                    mail.Categories = WithoutCategory(mail.Categories, category);

                    // For example, "A, Trusted" plus "Trusted" becomes "Trusted, A".
                    mail.Categories = category + ", " + mail.Categories;
                }
            }
            catch (System.Exception) { }
        }

        public void RemoveCategory(ref MailItem mail, string category)
        {
            // A null or blank list has nothing to remove.
            if (mail.Categories == null || string.IsNullOrEmpty(mail.Categories) || string.IsNullOrWhiteSpace(mail.Categories))
                return;

            // IndexOf is only a substring pre-check: "Untrusted" passes it for "Trusted", and the
            // whole-name comparison in WithoutCategory then leaves that entry in place.
            int index = mail.Categories.IndexOf(category);
            if (index == -1)
                return;

            // Even when nothing is removed, the list is rewritten in normalised form, with trimmed
            // entries joined by ", ".
            mail.Categories = WithoutCategory(mail.Categories, category);
        }

        /// <summary>
        /// The categories without the one named, compared by whole name: Outlook keeps them as a
        /// comma-separated list, and "Untrusted" or "Trusted partners" are not "Trusted".
        /// </summary>
        private static string WithoutCategory(string categories, string category)
        {
            // The comparison is exact and case-sensitive after trimming, and empty entries are
            // dropped. For example, "A,, Trusted ,B" without "Trusted" gives "A, B".
            return string.Join(", ", categories.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0 && c != category));
        }

        /// <param name="color">If it does not exist, set this as the color of the new category</param>
        public void ReplaceCategory(ref MailItem mail, string oldCategory, string newCategory, bool addIfNotExist = false, OlCategoryColor color = OlCategoryColor.olCategoryColorBlack)
        {
            try
            {
                // As in AddCategory, only newCategory is created in the master list, and failures
                // there are ignored.
                if (addIfNotExist)
                {
                    try
                    {
                        {
                            Categories fromNamespace = Application.Session.Categories;
                            if (fromNamespace[newCategory] == null)
                                fromNamespace.Add(newCategory, color);
                        }
                    }
                    catch { }
                }
                // With an empty list, newCategory is simply set, even though oldCategory was not
                // present.
                if (mail.Categories == null)
                    mail.Categories += newCategory;

                else if (string.IsNullOrEmpty(mail.Categories) || string.IsNullOrWhiteSpace(mail.Categories))
                    mail.Categories += newCategory;

                else
                {
                    mail.Categories.Replace(newCategory, ""); //shouldn't be necessary

                    // Each entry equal to oldCategory after trimming becomes newCategory, and the
                    // others are kept trimmed. "A, Old" becomes "A, New", while a list without
                    // oldCategory is left with the same names.
                    mail.Categories = string.Join(", ", mail.Categories.Split(',').Select(c => c.Trim() == oldCategory ? newCategory : c.Trim()));
                }
            }

            catch (System.Exception) { }
        }

        public static bool HasCategory(MailItem mail, string category)
        {
            // This is a whole-name, case-sensitive test on the trimmed entries. A null list gives
            // false.
            return (mail.Categories != null) ? mail.Categories.Split(',').Any(c => c.Trim() == category) : false;
        }

        /// <summary>
        /// This overload uses tag type 30, matching FindHeader's default, so the two overloads read
        /// and write the same property tag.
        /// </summary>
        public void SetHeader(string header, ref MailItem mail, string newval, string dictVal = null, System.IO.StreamWriter threadLogFile = null)
        {
            SetHeader(header, ref mail, newval, 30, dictVal, threadLogFile);
        }

        /// <summary>
        /// Writes the header as a named property through a SafeMailItem wrapper, then records
        /// newval in headerDict under dictVal and the lowercased header name, so FindHeader can
        /// fall back to it.
        /// </summary>
        public void SetHeader(string header, ref MailItem mail, string newval, int tagid, string dictVal, System.IO.StreamWriter threadLogFile = null)
        {
            Redemption.SafeMailItem safeMailItem = new Redemption.SafeMailItem();
            safeMailItem.Item = mail;
            string value = newval;
            int headerTag = safeMailItem.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
            // The tag is built the same way as in FindHeader: the property ID from the name, OR-ed
            // with tagid.
            headerTag = headerTag | tagid;
            safeMailItem[headerTag] = value != null ? value : ""; //this is how you SET the header

            // Without a dictVal, only the property is written and the cache is left as it was.
            if (dictVal != null)
            {
                lock (headerDictLock) //should prevent race condition
                {
                    if (!headerDict.ContainsKey(dictVal))
                    {
                        headerDict.Add(dictVal, new Dictionary<string, string>());
                    }
                    // The inner dictionary is created on first use, and a repeat call overwrites
                    // the value. The cache stores newval as given, even null, while the property
                    // gets "" in that case.
                    if (!headerDict[dictVal].ContainsKey(header.ToLower())) headerDict[dictVal].Add(header.ToLower(), newval);
                    else headerDict[dictVal][header.ToLower()] = newval;
                }
            }
        }
        /// <summary>
        /// Reads Message-ID the same way MailVerified reads its header: named property first, then
        /// the first transport-header line that starts with the name. It returns null when the
        /// property is blank and there are no transport headers.
        /// </summary>
        public object GetMessageIDFromHeaders(MailItem mail, StreamWriter threadLogFile = null)
        {
            NameSpace nameSpace = Application.Session;
            string header = "Message-ID";
            Redemption.RDOSession rdos = Redemption.RedemptionLoader.new_RDOSession();
            object mapiObj = nameSpace.MAPIOBJECT;
            rdos.MAPIOBJECT = mapiObj;
            int tagid = 30;
            Redemption.RDOMail rdoMail = (Redemption.RDOMail)rdos.GetRDOObjectFromOutlookObject(mail);

            int headerTag = rdoMail.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);

            headerTag = headerTag | tagid;

            string messageID = rdoMail[headerTag] as string;

            if (string.IsNullOrWhiteSpace(messageID))
            {
                Redemption.MAPIUtils mapiUtils = Redemption.RedemptionLoader.new_MAPIUtils();
                mapiUtils.MAPIOBJECT = nameSpace.MAPIOBJECT;
                // The raw block is consulted only when the named property is blank.
                string allHeaders = (string)mapiUtils.HrGetOneProp(mail.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
                if (allHeaders == null) return null;
                string[] strSplit = allHeaders.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < strSplit.Length; i++)
                {
                    string s = strSplit[i];

                    if (threadLogFile != null) threadLogFile.WriteLine("Line: " + s);
                    string str2 = s.Trim();
                    if (str2.ToLower().StartsWith(header.ToLower()))
                    {
                        // This skips the name and the colon after it, then trims, so "Message-ID:
                        // <x@y>" yields "<x@y>".
                        messageID = str2.Substring(header.Length + 1).Trim();

                        break;
                    }
                }
            }

            if (threadLogFile != null)
                threadLogFile.WriteLine("Looking for " + header + "; got " + messageID);
            // If no line matched, this may be null or blank, since the property read returns null
            // when the property is missing.
            return messageID;
        }
    }
}
