/*
 * Reads message identifiers and folder owners from Outlook items through Redemption, reacts to
 * newly opened inspectors, sets up file logging and walks mail folders by received date. The
 * MailItem form of GetMessageID wraps the item in a temporary Redemption session that shares
 * Outlook's MAPI object, then reads the message-ID property through the Redemption overload.
 * OnNewInspector goes on only when the sending account is active and the item's folder is a key of
 * gblFolders; it then checks headers and may show a warning dialog that attaches untrustedHandler
 * to the item's Open event. FolderItemsDateRange recurses through a folder tree and hands mail in
 * a date window to a DoMail callback; VerifySavedMailLoop drives it from the session's top-level
 * folders. FolderListDateRange scans only gblFolders, queues matching items and counts those still
 * needing work, and both scans rely on a newest-first sort so they can stop at the first older
 * item.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using OathMail;
using System.Windows.Forms;
using OathMail.Client.Config;
using System.Reflection;
using NSDK;

using ARMClassLibrary;
using Redemption;

namespace SolraTor
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// MAPI property tags, read through the item indexer in the overloads that take a
        /// Redemption or SafeMailItem object.
        /// </summary>
        private const int PR_INTERNET_MESSAGE_ID = 0x1035001E;
        private const int PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001E;

        /// <summary>
        /// When sitem is supplied it is used directly and nothing is created or released here;
        /// otherwise a short-lived RDOSession is built for this one lookup.
        /// </summary>
        private string GetMessageID(Outlook.MailItem mail, Redemption.RDOMail sitem = null)
        {

            String gottonEarly = GetMessageIdVSTOWay(mail);

            if (sitem == null)
            {
                // Assigning Outlook's own MAPIOBJECT lets the session reuse Outlook's logon, so
                // GetRDOObjectFromOutlookObject can map the MailItem without a second profile
                // login.
                RDOSession rSession = RedemptionLoader.new_RDOSession();
                Outlook.NameSpace nSpace = Application.Session;
                var mapi = nSpace.MAPIOBJECT;
                rSession.MAPIOBJECT = mapi;

                RDOMail rMail = rSession.GetRDOObjectFromOutlookObject(mail);

                // The ID is read before any release, because rMail and the session it depends on
                // are freed right after this call.
                String mid = GetMessageID(rMail);
                if (rMail != null && Marshal.IsComObject(rMail))
                    Marshal.ReleaseComObject(rMail);
                if (mapi != null && Marshal.IsComObject(mapi))
                    Marshal.ReleaseComObject(mapi);
                if (nSpace != null)
                {
                    if (Marshal.IsComObject(nSpace))
                        Marshal.ReleaseComObject(nSpace);
                }

                if (rSession != null)
                {
                    if (Marshal.IsComObject(rSession))
                        Marshal.ReleaseComObject(rSession);
                }

                return mid;
            }
            return GetMessageID(sitem);
        }

        private string GetMessageID(Redemption.RDOMail mail)
        {
            // The "as String" cast yields null when the property is missing or not text, so
            // callers must handle a null ID.
            string messageID = mail[PR_INTERNET_MESSAGE_ID] as String;

                string internetHeader = mail[PR_TRANSPORT_MESSAGE_HEADERS] as String;
                var result = GetMessageIdFromInternetHeader(internetHeader);
            return messageID;
        }

        private string GetMessageID(SafeMailItem mail)
        {
            string messageID = mail[PR_INTERNET_MESSAGE_ID] as String;
                string internetHeader = mail[PR_TRANSPORT_MESSAGE_HEADERS] as String;
                var result = GetMessageIdFromInternetHeader(internetHeader);
            return messageID;
        }

        /// <summary>
        /// Returns an empty string for a null or empty header, and null when no Message-ID label or
        /// no complete &lt;...&gt; pair follows it. Matching is case-insensitive, and the bracket
        /// search starts at the label, so the ID is the first bracketed text at or after it.
        /// Example: "Message-ID: &lt;abc@host&gt;" gives start 0, '&lt;' at 12, '&gt;' at 21, so
        /// Substring(13, 8) returns "abc@host".
        /// </summary>
        private String GetMessageIdFromInternetHeader(String internetHeader)
        {
            String messageID = String.Empty;
            if (!String.IsNullOrEmpty(internetHeader))
            {
                int start = internetHeader.IndexOf("Message-ID: <", StringComparison.InvariantCultureIgnoreCase);
                if (start == -1)
                    start = internetHeader.IndexOf("Message-ID:<", StringComparison.InvariantCultureIgnoreCase);
                if (start == -1)
                    start = internetHeader.IndexOf("Message-ID:", StringComparison.InvariantCultureIgnoreCase);
                if (start == -1)
                    return null;
                int end1 = internetHeader.IndexOf('<', start);
                if (end1 == -1)
                    return null;
                int end2 = internetHeader.IndexOf('>', end1);
                if (end2 == -1)
                    return null;
                messageID = internetHeader.Substring(end1 + 1, end2 - (end1 + 1));
            }
            return messageID;
        }

        /// <summary>
        /// Matches accounts by comparing each account's delivery store ID with the folder's store
        /// ID. If several accounts match, the last one wins; if none match, the result is an empty
        /// string.
        /// </summary>
        private String GetFolderUser(Outlook.Folder f)
        {
            string user = "";

            Outlook.Accounts accounts = this.Application.GetNamespace("MAPI").Accounts;
            foreach (Outlook.Account a in accounts)
            {
                if (a.DeliveryStore.StoreID == f.Store.StoreID)
                {
                    user = a.CurrentUser.Address;
                }
            }

            return user;
        }

        /// <summary>
        /// Converts the item through a Redemption session sharing Outlook's MAPI object and saves
        /// at once, so the new subject is stored without going through the Outlook item. Failures
        /// surface as exceptions, because the method returns true whenever it completes.
        /// </summary>
        private bool SetMessageSubject(Outlook.MailItem mail, String subject)
        {
            RDOSession rSession = RedemptionLoader.new_RDOSession();
            rSession.MAPIOBJECT = Application.Session.MAPIOBJECT;
            RDOMail rMail = rSession.GetRDOObjectFromOutlookObject(mail);
            rMail.Subject = subject;
            rMail.Save();
            return true;
        }

        /// <summary>
        /// Returns false for a null account or when ConfigHandler.versionValid is false; otherwise
        /// the answer is the configured active flag for the account's SMTP address.
        /// </summary>
        public static bool OMActive(Outlook.Account acct)
        {
            if (acct == null || !ConfigHandler.versionValid) {
                return false;
            }
            string smtpAddr = Globals.ThisAddIn.GetSMTPAddress(acct);

            return ConfigHandler.GetActive(smtpAddr);
        }

        private void OnNewInspector(Outlook.Inspector i)
        {
            // Reset on every new inspector, so the invite button shows only when the current item
            // passes the untrusted checks below.
            ConfigHandler.InviteButtonVisible = false;
            
            if (i.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem)
            {
                Outlook.MailItem mail = null;
                try
                {


                    mail = (Outlook.MailItem)i.CurrentItem;
                    Outlook.Account acct = mail.SendUsingAccount;

                    // The account is needed only for this check, so it is released straight away;
                    // each early return below releases the mail item itself.
                    bool doIt = OMActive(acct);
                    if (acct != null && Marshal.IsComObject(acct))
                        Marshal.ReleaseComObject(acct);

                    if (!doIt)
                    {
                        if (mail != null)
                        {
                            if (Marshal.IsComObject(mail))
                                Marshal.ReleaseComObject(mail);
                        }
                        return;
                    }

                    // Second gate: the item's parent folder must be a key of gblFolders. If Parent
                    // is null, doIt stays true and processing continues.
                    Outlook.Folder f = (Outlook.Folder)mail.Parent;
                    if (f != null)
                    {
                        if (!gblFolders.ContainsKey(f.EntryID))
                            doIt = false;
                    }
                    if (f != null)
                    {
                        if (Marshal.IsComObject(f))
                            Marshal.ReleaseComObject(f);
                    }
                    if (!doIt)
                    {
                        if (mail != null)
                        {
                            if (Marshal.IsComObject(mail))
                                Marshal.ReleaseComObject(mail);
                        }
                        return;
                    }

                    if (mail.Sender != null && mail.SendUsingAccount != null)
                    {

                        string dictVal = GetDictVal(ref mail, null);
                        string h1 = FindHeader("x-om-reputation", mail, dictVal, logFile);
                        bool v1 = MailVerified(mail, logFile);

                        // Items in the "Trusted" category are skipped, and so are items whose
                        // x-om-reputation header equals "unknown" in any case.
                        if (!HasCategory(mail, "Trusted") && (h1 == null || h1.ToLower() != "unknown"))
                        {

                            // Warns when the header is present but not "trusted", or when
                            // MailVerified fails. Example: header "Suspect" warns; header missing
                            // with v1 true does not; header missing with v1 false warns.
                            if (((h1 != null && h1.ToLower() != "trusted")) || !v1)
                            {

                                ConfigHandler.InviteButtonVisible = true;

                                // The invite button is already enabled at this point; the dialog
                                // itself appears only while email warnings are switched on.
                                if (ConfigHandler.GetEmailWarn())
                                {
                                    EmailWarning ew = new EmailWarning();

                                    DialogResult dr = ew.ShowDialog();
                                    if (dr == DialogResult.No || dr == DialogResult.Cancel)
                                    {
                                        // Removing before adding keeps exactly one subscription
                                        // even when the same item is opened again.
                                        mail.Open -= untrustedHandler;
                                        mail.Open += untrustedHandler;
                                    }
                                    else
                                    {
                                        mail.Open -= untrustedHandler;
                                    }
                                    // The dialog's checkbox is stored as its inverse: ticking
                                    // "don't ask again" turns warnings off.
                                    ConfigHandler.SetEmailWarn(!ew.DontAskAgain);

                                }
                            }
                        }
                    }

                }
                catch (System.Exception e)
                {
                }

                WindowFormRegionCollection Regions = Globals.FormRegions[i];

                // Releasing here covers both the normal path and the case where an exception was
                // swallowed above; the early returns have already released mail and never reach
                // this point.
                if (mail != null)
                {
                    if (Marshal.IsComObject(mail))
                        Marshal.ReleaseComObject(mail);
                }

            }
        }

        /// <summary>
        /// Sets Cancel, so the open operation whose event is being handled does not go ahead.
        /// </summary>
        private void mail_Open_Cancel(ref bool Cancel)
        {
            Cancel = true;
        }

        /// <summary>
        /// Does nothing when logging is off. Otherwise it routes the shared Log instance to a file
        /// writer under the local application data folder, with flushing after each entry.
        /// </summary>
        public static void InitLog()
        {
            if (!ConfigHandler.DoLogging)
                return;
            // TrimEnd drops a trailing backslash from the special folder path, so the appended
            // path has exactly one separator.
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\') + @"\OathMail\Log\";
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            MyAppContext app = new MyAppContext(path);
            AppStats.LogPath = logPath;
            app.SetDumper("OMP", false, true, "", true);
            Log.I.SetWriter(app.Dumper.DumpWriter);
            Log.I.DebugOutputFlags = Log.I.DebugOutputFlags | Log.Output2.File;
            Log.I.Flush();
            Log.I.FlushAfterEachLog = true;
            Log.I.Debug("log started...");
            Log.I.FlushAny();
            Log.I.DoEscape = true;

        }


        private void Application_Startup()
        {
            try
            {
            }
            catch (System.Exception) { }

        }


        private void LogWriter(StreamWriter sw, string data)
        {
            sw.WriteLine(data);
        }




        /// <summary>
        /// Callback run for each selected mail item; the writer may be null, so implementations
        /// must not assume logging is available.
        /// </summary>
        public delegate void DoMail(Outlook.MailItem mail, StreamWriter sw);

        private void FolderItemsDateRange(ref Outlook.Folder folder, DateTime start, DateTime end, DoMail f, StreamWriter sw = null)
        {
            string filterStart = "[ReceivedTime] >= '" + start.ToString() + "'";
            string filterEnd = "[ReceivedTime] < '" + end.ToString() + "'";
            string filter = filterStart + " & " + filterEnd;

            try
            {
                if (sw != null)
                {
                    sw.WriteLine("Start: " + filterStart);
                    sw.WriteLine("End: " + filterEnd);
                }
            }
            catch (System.Exception e) { };

            string deletedItemsFolderId = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems).EntryID;
            

            try
            {
                // Logging is wrapped in try/catch, so a failure while reading names or counts
                // never stops the scan.
                sw?.WriteLine("Looking at " + folder.Name + " (" + folder.Items.Count.ToString() + " items; " + folder.Folders.Count + " folders)");
            }
            catch (System.Exception e) { };
            // Only folders whose default item type is mail have their items checked, but child
            // folders are recursed into whatever their type.
            if (folder.DefaultItemType == Outlook.OlItemType.olMailItem)  //Is default item type
            {
                //log some folder info
                try
                {
                    if (sw != null)
                    { 
                        sw.WriteLine("Folder info:");
                        sw.WriteLine("Name is " + folder.Name);
                        sw.WriteLine("MessageClass: " + folder.DefaultMessageClass);
                        Outlook.Views views = folder.Views;
                        foreach (Outlook.View view in views)
                        {
                            sw.WriteLine(view.ViewType);
                        }
                    }

                }
                catch (System.Exception e) { };



                Outlook.Items items = folder.Items; 
                // Sorting descending (true) puts the newest items first; the break further down
                // depends on this order.
                items.Sort("[ReceivedTime]", true);
                if (items.Count > 0) {

                    foreach (object o in items)
                    {
                        try { if (sw != null) sw.WriteLine("Checking Item... "); }
                        catch (System.Exception e) { };

                        if (o is Outlook.MailItem)
                        {
                            
                            Outlook.MailItem mail = (Outlook.MailItem)o;
                            try { if (sw != null) sw.WriteLine("Is an Outlook.MailItem"); }
                            catch (System.Exception e) { };
                            
                            string dictVal = GetDictVal(ref mail, null);
                            

                            // The window is start exclusive and end inclusive. Example: with start
                            // at midnight, an item received exactly at midnight is not handled
                            // here, but one received exactly at end is.
                            if (mail.ReceivedTime <= end && mail.ReceivedTime > start)
                            { //if we need to look at this 
                                f(mail, sw);
                            }
                            else
                            {
                                // Fallback for items outside the window: a parseable
                                // x-om-rcvd-date header later than start still selects the item,
                                // and this path has no check against end.
                                string rd = FindHeader("x-om-rcvd-date", mail, dictVal, sw);
                                DateTime dtVal;
                                if (!String.IsNullOrWhiteSpace(rd) && DateTime.TryParse(rd, out dtVal) && dtVal > start)
                                {
                                    f(mail, sw);
                                }
                                else
                                {
                                    //done because sorted descending, by received time
                                    if (mail.ReceivedTime < start)
                                    {
                                        // Leaves only this folder's item loop; the recursion into
                                        // child folders below still runs.
                                        break;  //go to next folder
                                    }
                                }
                            }
                        }
                    }
                }
            }
            foreach (Outlook.Folder ichild in folder.Folders)
            {
                try
                {
                    if (sw != null)
                        sw.WriteLine("Recursion into " + ichild.Name + " (" + ichild.Items.Count.ToString() + " items; " + ichild.Folders.Count + " folders)");
                }
                catch (System.Exception e) { }
                ;
                // A foreach variable cannot be passed by ref, so the child is copied into a local
                // first.
                Outlook.Folder child = ichild;
                FolderItemsDateRange(ref child, start, end, f, sw);
            } //recurse
        }


        /// <summary>
        /// Takes an object parameter so it can act as a thread-start or timer style callback; it
        /// only signals mre.
        /// </summary>
        private void VerifyLauncher(object o)
        {
            VerifySavedThread();
        }
        private void VerifySavedThread()
        {
            try
            {
                mre.Set();
            }
            catch (System.Exception e) { }
        }

        /// <summary>
        /// Any exception ends the whole walk, not just one folder, and is written to threadLogFile
        /// when one is given. acct.Session.Folders is the session's full folder list, so the same
        /// trees are walked once for every account.
        /// </summary>
        private void VerifySavedMailLoop(DateTime startDate, DateTime endDate, StreamWriter threadLogFile = null)
        {
            
            if (threadLogFile != null)
                threadLogFile.WriteLine("Beginning loop");
            try
            {
                Outlook.Explorer exp = Application.ActiveExplorer();
                Outlook.Accounts accts = exp.Session.Accounts;

                foreach (Outlook.Account acct in accts)
                {
                    Outlook.Folders folders = acct.Session.Folders;
                    foreach (Outlook.Folder folder in folders)
                    {
                        Outlook.Folder ichild = folder;
                        FolderItemsDateRange(ref ichild, startDate, endDate, new DoMail(MailViewRegion.DoFormRegionShowing), threadLogFile);
                    }
                }
            }
            catch (System.Exception e) 
            {
                if (threadLogFile != null)
                {
                    threadLogFile.WriteLine(e.Message);
                    threadLogFile.WriteLine(e.StackTrace);
                }
            }
        }


        /// <summary>
        /// Returns the number of items in gblFolders folders that are in the window and still need
        /// processing or failed while being checked. topMost is raised to the newest ReceivedTime
        /// seen, including items outside the window.
        /// </summary>
        public int FolderListDateRange(DateTime start, DateTime end, bool waitOn, ref DateTime topMost, StreamWriter thLog = null)
        {
            int cnt = 0;
            
            //enumerate over list of IDs
            foreach(string fid in gblFolders.Keys)
            {
                try
                {
                    bool enab;
                    if (gblFolders.TryGetValue(fid, out enab))
                    {
                        NameSpace nSpace = Application.Session;
                        Items items = nSpace.GetFolderFromID(fid).Items;

                        items.Sort("[ReceivedTime]", true);
                        foreach (object o in items)
                        {

                            if (o is MailItem)
                            {
                                MailItem item = null;
                                try
                                {
                                    item = (MailItem)o;
                                    // Updated before the window test; because items are sorted
                                    // newest first, the first item of each folder decides it.
                                    if (item.ReceivedTime > topMost)
                                        topMost = item.ReceivedTime;
                                    string senderAddress = item.SenderEmailAddress;
                                    string senderSMTP = GetSenderSMTPAddress(item);


                                    string dictVal = GetDictVal(ref item, null);
                                    DateTime oldTimeForCompat;
                                    // When the x-om-olrecvd header is missing or unparseable,
                                    // start is used, which fails the "> start" test, so only
                                    // ReceivedTime decides.
                                    if (!DateTime.TryParse(FindHeader("x-om-olrecvd", item, dictVal, thLog) as string, out oldTimeForCompat))
                                        oldTimeForCompat = start;
                                    if ((item.ReceivedTime > start  && item.ReceivedTime <= end)
                                        || ((oldTimeForCompat > start && oldTimeForCompat <= end)))
                                    {
                                        //Pause here for background task before perpetrating anything
                                        if (waitOn)
                                        {
                                            // When waitOn is set, each matching item blocks on
                                            // oldCheckerBlockerMRE before it is queued, so another
                                            // task can hold this scan back.
                                            oldCheckerBlockerMRE.WaitOne();
                                        }

                                        AddToQueue(ref item);
                                        string mid = FindHeader("Message-ID", item, dictVal, thLog);
                                        mailInProcStatus finished;
                                        // Counted when the item has no mailInProcess entry or is
                                        // waiting for a label, and is neither Done nor verified;
                                        // otherwise it is still counted if NeedsProperties reports
                                        // missing data.
                                        if ((!mailInProcess.TryGetValue(dictVal, out finished) || finished == mailInProcStatus.AwaitLabel)
                                            && (finished != mailInProcStatus.Done && !MailVerified(item)))
                                        {
                                            cnt++;
                                        }
                                        else if (NeedsProperties(item, dictVal)) 
                                        {
                                            cnt++;
                                        }
                                    }
                                    else
                                    {
                                        // With the newest-first order, the first item at or before
                                        // start ends this folder's scan, so older items whose
                                        // x-om-olrecvd header falls in the window are never
                                        // reached.
                                        if (item.ReceivedTime <= start)
                                        {
                                            break;  //go to next folder
                                        }
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    // An item that throws while being checked is counted, so
                                    // failures show up as pending work instead of disappearing
                                    // from the total.
                                    cnt++;
                                }
                                finally
                                {
                                    // Runs for every mail item, including those that break out of
                                    // the loop, so each COM reference is freed once.
                                    if (item != null && Marshal.IsComObject(item))
                                        Marshal.ReleaseComObject(item);
                                }
                            }
                        }
                    }
                }
                catch (System.Exception e) {
                    // Folder-level failures such as a bad folder ID are logged, and the loop moves
                    // on to the next folder.
                    if (thLog != null)
                    {
                        try
                        {
                            thLog.WriteLine("[FolderListDateRange] " + e.ToString());
                        } catch { }
                    }
                }
            }


            return cnt;
        }

    }
}
