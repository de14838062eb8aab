/*
 * When a mail item's adjoining region shows, the region stays visible only if the item's EntryID
 * maps to true in ThisAddIn.inviTable. It then loads the sender address's invite settings from
 * ConfigHandler into the checkboxes and label. On close, if the region is still visible, the
 * checkbox state is written back for the same address. When the personal-message box is checked,
 * the mail body is stored as that message. Exceptions in either handler go to a message box and
 * are not rethrown.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OathMail.Client.Config;
using Exception = System.Exception;

namespace SolraTor
{
    internal partial class InviteRegion2
    {
        private void InviteRegion2_FormRegionShowing(object sender, System.EventArgs e)
        {
            try
            {
                var item = (MailItem)OutlookItem;
                string address = Globals.ThisAddIn.GetSenderSMTPAddress(item);
                bool b = false;
                // EntryID is checked for null first because TryGetValue throws on a null key. A
                // missing entry or a false value hides the region.
                if (item.EntryID != null && ThisAddIn.inviTable.TryGetValue(item.EntryID, out b) && b)
                {
                    Visible = true;
                    Enabled = true;
                    OutlookFormRegion.Visible = true;
                    chkDefPersMsg.Checked = !string.IsNullOrEmpty(ConfigHandler.GetPersonalMessage(address));
                    chkAutoSend.Checked = ConfigHandler.GetAutoInvite(address);

                    int inv = ConfigHandler.GetInvitesRemaining(address);
                    // A negative count leaves the label's text unchanged.
                    if (inv >= 0)
                    {
                        lblInvites.Text = "You have " + inv + " invites remaining.";
                    }
                } else
                {
                    Visible = false;
                    Enabled = false;
                    OutlookFormRegion.Visible = false;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.StackTrace, exception.Message);
            }
        }
        
        private void InviteRegion2_FormRegionClosed(object sender, System.EventArgs e)
        {
            try
            {
                if (OutlookItem is MailItem)
                {
                    // Visible is false when the Showing handler hid the region, so nothing is
                    // saved for those items.
                    if (Visible)
                    {
                        var item = (MailItem)OutlookItem;
                        string address = Globals.ThisAddIn.GetSenderSMTPAddress(item);
                        ConfigHandler.SetAutoInvite(address, chkAutoSend.Checked);
                        if (chkDefPersMsg.Checked) ConfigHandler.SetPersonalMessage(address, item.Body);
                    }
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.StackTrace, exception.Message);
            }            
        }
    }
}
