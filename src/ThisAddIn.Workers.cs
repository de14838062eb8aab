/*
 * Runs the add-in's background worker loops that find incoming mail, queue it by time and push
 * each item through verification. CheckPumpThread sets mre and mailQMRE on a timer.
 * FolderScanThread then scans from threadLowerBound up to now, and MailQueueThread works through
 * mailQueue, which holds time and entry ID pairs. PossibleMailThread turns entry IDs from
 * mailQPossible into queue entries and wakes MailQueueThread. RecipientReportThread sends pending
 * Msgrcpt reports when msgrcptMre is signalled. FolderScanThread, MailQueueThread and
 * RecipientReportThread catch and discard exceptions inside their loops, so a failing pass does
 * not end the thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using System.Security;
using System.IO;
using Microsoft.Office.Tools;
using OathMail.Client;
using OathMail.Client.Config;
using System.Threading;
using OathMail.Client.Storage;
using NSDK;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Redemption;
using System.Runtime.InteropServices;
using Exception = System.Exception;

namespace SolraTor
{
    public partial class ThisAddIn
    {

        /// <summary>
        /// FolderScanThread sets this before its scan loop and clears it at the start of each pass.
        /// Any code that sets it back to true during a pass makes the same range be scanned again.
        /// </summary>
        internal static bool blnMailInProcess = false;
        System.Timers.Timer notifHoldTimer;
        private Dictionary<string, bool> comboServers = new Dictionary<string, bool>();

        /// <summary>
        /// Static defaults for log paths, header name and category labels. mre starts unsignalled,
        /// so the folder scan in FolderScanThread waits for the first pump in CheckPumpThread
        /// before it runs.
        /// </summary>
        static ThisAddIn()
        {
            logFilePath = "C:\\OMPLogs\\";
            mainlogPath = logFilePath + "main\\";
            verified_key = "VERIFIED_KEY_PLACEHOLDER";
            verified_key_name = "X-om-verified";
            verifying_label = "Verifying...";
            awaiting_label = "Awaiting";
            mre = new ManualResetEvent(false);
            htSplitter = "..";
            isSyncing = false;
            isFirstRun = false;
            lastSuccess = DateTime.Now;
        }

        /// <summary>
        /// Sorts oldest first by the DateTime key while holding mailQLock. It then sets the backlog
        /// gate: with 11 queued entries oldCheckerBlockerMRE is reset and blocks its waiters, while
        /// with 10 or fewer it is set and releases them. Any failure is swallowed.
        /// </summary>
        private void SortMailQueue()
        {
            try
            {
                lock (mailQLock)
                {
                    mailQueue.Sort((d1, d2) => d1.Key.CompareTo(d2.Key));
                    if (mailQueue.Count > 10) { try { oldCheckerBlockerMRE.Reset(); } catch { }; } else { try { oldCheckerBlockerMRE.Set(); } catch { } }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Holds one message's subject, sender address and message ID, together with the recipients
        /// to report for it.
        /// </summary>
        public class Msgrcpt
        {
            private string _subject;
            private string _email;
            private string _messageid;
            private LinkedList<string> _rcpts;

            public Msgrcpt(string subject, string email, string messageid)
            {
                _subject = subject;
                _email = email;
                _messageid = messageid;
                _rcpts = new LinkedList<string>();
            }

            /// <summary>
            /// Adds at the front of the list, so send reports recipients in reverse order: add a
            /// then b, and b is sent first.
            /// </summary>
            public void addRcpt(string rcpt)
            {
                _rcpts.AddFirst(rcpt);
            }

            /// <summary>
            /// Makes one MessageRecipient call per recipient, each through a new OMPClient for the
            /// sender, and discards the responses. An exception leaves send part way through and
            /// goes to the caller.
            /// </summary>
            public void send()
            {
                MessageRecipientResponse resp;

                foreach (string rcpt in _rcpts)
                {
                    resp = new OMPClient(_email).MessageRecipient(_subject, _email, _messageid, rcpt);
                }
            }
        }

        /// <summary>
        /// Orders queue entries by their DateTime key, earliest first, in the same way as the
        /// lambda in SortMailQueue.
        /// </summary>
        private static int CompareQueueEntries(KeyValuePair<DateTime, string> d1, KeyValuePair<DateTime, string> d2) => d1.Key.CompareTo(d2.Key);

        /// <summary>
        /// Puts x unchanged, with no encoding, inside a div with a 1px top and bottom margin and no
        /// padding.
        /// </summary>
        private static string WrapInDiv(string x) => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>";

        /// <summary>
        /// Gives the same markup as WrapInDiv.
        /// </summary>
        private static string WrapLineInDiv(string x) => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>";

        /// <summary>
        /// Gives the same markup as WrapInDiv.
        /// </summary>
        private static string LineToDiv(string x) => "<div style='margin: 1px 0px 1px 0px; padding: 0px;'>" + x + "</div>";

        /// <summary>
        /// The log writer stays null here, so FolderListDateRange always receives null for it.
        /// </summary>
        private void FolderScanThread()
        {
            while (true)
            {
                StreamWriter thLog = null;
                try
                {
                    mre.WaitOne();
                    // The reset follows the wait at once. A pump that arrives during a scan leaves
                    // the event set, and the next WaitOne returns straight away for another pass.
                    mre.Reset();
                    try
                    {
                        DateTime tmpLowerBound = threadLowerBound;
                        // The upper bound starts at the lower bound and is passed by ref, so
                        // FolderListDateRange can move it forward.
                        DateTime tmpUpperBound = tmpLowerBound;
                        DateTime tmpNow = DateTime.Now;

                        blnMailInProcess = true;
                        int ret = 1;
                        while (blnMailInProcess)
                        {
                            blnMailInProcess = false;
                            tmpLowerBound = threadLowerBound;
                            tmpNow = DateTime.Now;
                            ret = FolderListDateRange(tmpLowerBound, tmpNow, true, ref tmpUpperBound, thLog);
                        }

                        // The bound moves forward and is stored in the registry, as
                        // DateTime.ToString text, only when the scan returned nonzero and masUp is
                        // true. Otherwise the next scan starts from the same point again.
                        if ((ret != 0) && masUp)
                        {
                            threadLowerBound = tmpUpperBound;
                            NSDK.Registry.I.Write(ConfigHandler.WritableHKCU, ConfigHandler.RegPath, "LastAuthCheck", threadLowerBound.ToString());
                        }
                    }
                    catch (Exception ex)
                    { }

                }

                catch (Exception x)
                {
                }
            }
        }

        /// <summary>
        /// Wakes on mailQMRE and keeps passing over a snapshot of mailQueue until the count is
        /// zero. Items that still need properties stay in the queue and are visited again on each
        /// later pass, with a 100 ms sleep after each one.
        /// </summary>
        private void MailQueueThread()
        {
            #region Modqueue thread

            while (true)
            {
                try
                {
                    mailQMRE.WaitOne();
                    mailQMRE.Reset();
                    int cnt;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(mailQLock, ref lockTaken);
                        cnt = mailQueue.Count;
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(mailQLock);
                    }

                    while (cnt != 0)
                    {
                        KeyValuePair<DateTime, string>[] tmp = new KeyValuePair<DateTime, string>[mailQueue.Count];
                        bool lockTaken1 = false;
                        try
                        {
                            Monitor.Enter(mailQLock, ref lockTaken1);
                            mailQueue.CopyTo(tmp);
                        }
                        finally
                        {
                            if (lockTaken1) Monitor.Exit(mailQLock);
                        }

                        foreach (KeyValuePair<DateTime, string> item in tmp)
                        {
                            int tries = 1;
                            // The try count is keyed by entry ID. The first sighting stores 1 and
                            // each later pass adds one, so the drop rule fires on the eleventh
                            // visit, when tries is 11.
                            if (mailQTries.TryGetValue(item.Value, out tries))
                            {
                                tries = mailQTries[item.Value] = mailQTries[item.Value] + 1;
                            }
                            else
                            {
                                mailQTries.Add(item.Value, 1);
                            }

                            MailItem mi;
                            try
                            {
                                mi = (MailItem)Application.Session.GetItemFromID(item.Value);
                            }
                            catch (Exception)
                            {
                                // Deleted or moved since it was queued: the entry is dropped.
                                lock (mailQLock)
                                {
                                    mailQueue.Remove(item);
                                    mailQTries.Remove(item.Value);
                                    cnt = mailQueue.Count;
                                }
                                continue;
                            }
                            string mailID = GetDictVal(ref mi, null);
                            // After more than 10 passes, with the service up, the item is dropped
                            // from every queue structure. The lower bound is pulled back to just
                            // before its time, as the scan in FolderScanThread starts after the
                            // bound, so the scan picks it up again.
                            if ((tries > 10) && masUp)
                            {
                                lock (mailQLock)
                                {
                                    mailQueue.Remove(item);
                                    queued.Remove(mailID);
                                    mailQTries.Remove(item.Value);
                                    cnt = mailQueue.Count;
                                }
                                // With the bound at 10:00:05 and an item keyed 10:00:03, the bound
                                // becomes one tick before 10:00:03.
                                if (item.Key <= threadLowerBound) threadLowerBound = item.Key.AddTicks(-1);
                                if (mi != null && System.Runtime.InteropServices.Marshal.IsComObject(mi)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mi);
                            }
                            else
                            {
                                try
                                {
                                    string header = (string)Globals.ThisAddIn.FindHeader("Message-ID", mi, null);
                                    header = (header == null) ? "" : header;
                                    mailInProcStatus mps = mailInProcStatus.Zero;

                                    // Same backlog gate as in SortMailQueue: more than 10 queued
                                    // items blocks oldCheckerBlockerMRE waiters.
                                    if (mailQueue.Count > 10)
                                    {
                                        oldCheckerBlockerMRE.Reset();
                                    }
                                    else oldCheckerBlockerMRE.Set();

                                    try
                                    {
                                        // The category goes from "Awaiting" to the verifying label
                                        // only while the service is up. The item is saved unless
                                        // its send account is POP3.
                                        if (NeedsProperties(mi, mailID) && masUp)
                                        {

                                            ReplaceCategory(ref mi, "Awaiting", verifying_label, false, OlCategoryColor.olCategoryColorBlack);
                                            if (mi.SendUsingAccount.AccountType != OlAccountType.olPop3)
                                                mi.Save();
                                        }

                                        string rep = (string)FindHeader("x-om-reputation", mi, mailID);
                                        rep = (rep == null) ? "" : rep;

                                        bool toDelete = ConfigHandler.GetUserProxyAction(GetSenderSMTPAddress(mi));

                                        // Properties are requested again for any item that still
                                        // lacks them.
                                        if (NeedsProperties(mi, mailID)) { OnNewMailEx(mi.EntryID); }

                                        // A mail seen for the first time waits for its header. A
                                        // mail stuck in InHeader or InLabel from an earlier
                                        // attempt goes back to the matching Await state, and all
                                        // other states are left as they are.
                                        if (!mailInProcess.TryGetValue(mailID, out mps))
                                        {
                                            mailInProcess.Add(mailID, mailInProcStatus.AwaitHeader);
                                        }
                                        else
                                        {
                                            switch (mps)
                                            {
                                                case mailInProcStatus.InHeader:
                                                    mailInProcess[mailID] = mailInProcStatus.AwaitHeader;
                                                    break;
                                                case mailInProcStatus.InLabel:
                                                    mailInProcess[mailID] = mailInProcStatus.AwaitLabel;
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }

                                        // Once properties are present, the mail is removed from
                                        // every per-mail structure, including any stored header
                                        // and verify-key response. The count is read again after
                                        // the sleep below.
                                        if (!NeedsProperties(mi, mailID))
                                        {
                                            lock (mailQLock)
                                            {
                                                mailQueue.Remove(item);
                                                queued.Remove(mailID);
                                                if (headerDict.ContainsKey(mailID)) headerDict.Remove(mailID);
                                                if (verifykeyResponses.TryGetValue(mailID, out VerifyKeyResponse vkr)) verifykeyResponses.Remove(mailID);
                                                mailQTries.Remove(item.Value);
                                            }
                                        }
                                    }
                                    catch (COMException)
                                    {
                                        // COM errors drop the item for good and close it without
                                        // saving.
                                        lock (mailQLock)
                                        {
                                            mailQueue.Remove(item);
                                            queued.Remove(mailID);
                                            mailQTries.Remove(item.Value);
                                            mi.Close(OlInspectorClose.olDiscard);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Other failures move InHeader and InLabel back to their
                                        // Await states and leave the item queued, so a later pass
                                        // retries it while its try count keeps rising.
                                        if (mailInProcess.TryGetValue(mailID, out mps))
                                        {
                                            switch (mps)
                                            {
                                                case mailInProcStatus.InHeader:
                                                    mailInProcess[mailID] = mailInProcStatus.AwaitHeader;
                                                    break;
                                                case mailInProcStatus.InLabel:
                                                    mailInProcess[mailID] = mailInProcStatus.AwaitLabel;
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }

                                        mi.Close(OlInspectorClose.olDiscard);
                                    }
                                }
                                catch (Exception)
                                { }

                                if (mi != null && System.Runtime.InteropServices.Marshal.IsComObject(mi)) System.Runtime.InteropServices.Marshal.ReleaseComObject(mi);
                                // The count is read again under the lock, and the loop ends once
                                // removals have emptied the queue.
                                Thread.Sleep(100);
                                lock (mailQLock)
                                {
                                    cnt = mailQueue.Count;
                                }
                            }
                        }
                    }

                    // This runs only after the queue has drained. The keys are copied first so
                    // entries can be removed without changing the collection being enumerated. A
                    // response is kept only while its mail is still in process and not Done.
                    string[] toRemove = new string[verifykeyResponses.Keys.Count];
                    verifykeyResponses.Keys.CopyTo(toRemove, 0);

                    foreach (string mailID in toRemove)
                    {
                        mailInProcStatus mps;
                        if (!mailInProcess.TryGetValue(mailID, out mps) || mps == mailInProcStatus.Done)
                            verifykeyResponses.Remove(mailID);
                    }
                }
                catch (Exception ex)
                {
                }
            }

            #endregion
        }

        /// <summary>
        /// Each interval it sets both events. Because the consumers reset them after waking,
        /// several sets before a consumer wakes give only one extra pass.
        /// </summary>
        private void CheckPumpThread()
        {
            #region mreCheckPump
            while (true)
            {
                Thread.Sleep(checkInterval);
                mre.Set();
                mailQMRE.Set();
            }
            #endregion
        }

        /// <summary>
        /// Only items that resolve to a MailItem are queued through AddToQueue, and other item
        /// types are skipped. An entry ID that cannot be resolved is dropped without a retry.
        /// </summary>
        private void PossibleMailThread()
        {
            #region mqPossibleThread
            while (true)
            {
                while (mailQPossible.Count != 0)
                {
                    string tmpId = mailQPossible.Dequeue();
                    try
                    {
                        object tmpObj = Application.Session.GetItemFromID(tmpId);
                        if (tmpObj is MailItem)
                        {
                            MailItem tmpMi = tmpObj as MailItem;
                            AddToQueue(ref tmpMi);
                            if (tmpMi != null && System.Runtime.InteropServices.Marshal.IsComObject(tmpMi)) System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpMi);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // mailQMRE is set every 100 ms whether or not anything was added, so
                // MailQueueThread also wakes on this cadence.
                mailQMRE.Set();
                Thread.Sleep(100);
            }
            #endregion
        }

        private void StartSendAndReceive()
        {
            // Starts Outlook's send and receive for all accounts without showing the progress
            // dialog.
            Application.Session.SendAndReceive(false);
        }

        private void RecipientReportThread()
        {
            #region sendrcpt threadage HAHAHA

            while (true)
            {
                try
                {
                    msgrcptMre.WaitOne();
                    msgrcptMre.Reset();

                    // While masUp is false, reports stay in msgrcpts until a later signal arrives
                    // when it is true.
                    if (masUp)
                    {
                        while (msgrcpts.Count != 0)
                        {

                            Msgrcpt[] tmp = new Msgrcpt[msgrcpts.Count];

                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(msgrcptLock, ref lockTaken);
                                msgrcpts.CopyTo(tmp, 0);
                            }
                            finally
                            {
                                if (lockTaken) Monitor.Exit(msgrcptLock);
                            }

                            foreach (Msgrcpt msgrcpt in tmp)
                            {
                                // A report is removed only after send returns. If send throws, the
                                // inner loop ends and that report and the ones after it stay for
                                // the next signal.
                                msgrcpt.send();
                                bool lockTaken1 = false;
                                try
                                {
                                    Monitor.Enter(msgrcptLock, ref lockTaken1);
                                    msgrcpts.Remove(msgrcpt);
                                }
                                finally
                                {
                                    if (lockTaken1) Monitor.Exit(msgrcptLock);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            #endregion
        }

    }

}
