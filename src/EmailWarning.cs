/*
 * Asks whether to open a mail whose sender is untrusted or could not be verified. The caller reads
 * the Yes/No DialogResult and, through DontAskAgain, whether the question should be asked again.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolraTor
{
    public class EmailWarning : Form
    {
        /// <summary>
        /// A field rather than a local, so DontAskAgain can still read its state after the dialog
        /// has closed.
        /// </summary>
        CheckBox chkDontAsk = new CheckBox { Name = "chkDontAsk", Text = "Don't ask again", AutoSize = true, Location = new Point(12, 80) };

        public bool DontAskAgain
        {
            get { return chkDontAsk.Checked; }
        }

        public EmailWarning()
        {
            Text = "Sydetec Warning";
            ClientSize = new Size(420, 115);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var lbl = new Label { Location = new Point(12, 12), Size = new Size(396, 60), Text = "The sender of this email is untrusted or could not be verified by Sydetec. It may not come from who it claims to be.\n\nDo you want to open it?" };
            var btnYes = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(252, 80) };
            var btnNo = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(333, 80) };
            Controls.AddRange(new Control[] { lbl, chkDontAsk, btnYes, btnNo });
            // No is both the accept and the cancel button, so Enter and Esc both decline. Only a
            // click on Yes answers Yes.
            AcceptButton = btnNo;
            CancelButton = btnNo;
        }
    }
}
