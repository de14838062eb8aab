/*
 * Fixed-size dialog that explains how to send invitations. Its only state is the "don't show"
 * checkbox, which is saved through ConfigHandler when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;
using OathMail.Client.Config;

namespace Utils
{
    public class InviteHelp : Form
    {
        CheckBox chkDontShow = new CheckBox { Name = "chkDontShow", Text = "Don't show this again", AutoSize = true, Location = new Point(12, 100) };

        public InviteHelp()
        {
            Text = "Sydetec Invite";
            ClientSize = new Size(420, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var lbl = new Label { Location = new Point(12, 12), Size = new Size(396, 80), Text = "Add the people you want to invite to the To line of the invitation, edit it if you like, and press Send. Sydetec sends each recipient an invitation of their own, with your personal message." };
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(333, 100) };
            Controls.AddRange(new Control[] { lbl, chkDontShow, btnOk });
            AcceptButton = btnOk;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // This runs on every close, whether by OK, Enter or the title bar's close box, so
            // leaving the box unchecked also writes false and clears an earlier choice.
            ConfigHandler.SetDontShowInviteHelp(chkDontShow.Checked);
            base.OnFormClosed(e);
        }
    }
}
