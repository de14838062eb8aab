/*
 * Fixed dialog that shows the given message with an OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Utils
{
    public class UpdateForm : Form
    {
        public UpdateForm(string message)
        {
            Text = "Sydetec Update";
            ClientSize = new Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var lbl = new Label { Location = new Point(12, 12), Size = new Size(396, 60), Text = message };
            // A button's DialogResult closes a ShowDialog call and returns OK; AcceptButton makes
            // Enter do the same.
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(333, 78) };
            Controls.AddRange(new Control[] { lbl, btnOk });
            AcceptButton = btnOk;
        }
    }
}
