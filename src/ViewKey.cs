/*
 * Read-only dialog that shows a public key in a monospaced multi-line box above a folder path. The
 * caller sets PublicKey and AppLogsPath before showing it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolraTor
{
    public class ViewKey : Form
    {
        TextBox txtKey = new TextBox { Location = new Point(12, 30), Size = new Size(456, 200), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 8) };
        TextBox txtPath = new TextBox { Location = new Point(12, 258), Size = new Size(456, 20), ReadOnly = true };

        public string PublicKey
        {
            get { return txtKey.Text; }
            // A multi-line TextBox breaks lines only at CRLF. Turning CRLF into LF first keeps the
            // second step from doubling them: "a\r\nb\nc" becomes "a\nb\nc", then "a\r\nb\r\nc".
            // The getter therefore returns the CRLF form, not the original text.
            set { txtKey.Text = value == null ? null : value.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        }

        public string AppLogsPath
        {
            get { return txtPath.Text; }
            set { txtPath.Text = value; }
        }

        public ViewKey()
        {
            Text = "Sydetec Public Key";
            ClientSize = new Size(480, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var lblKey = new Label { Text = "Public key:", AutoSize = true, Location = new Point(12, 12) };
            var lblPath = new Label { Text = "Key folder:", AutoSize = true, Location = new Point(12, 240) };
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(393, 288) };
            Controls.AddRange(new Control[] { lblKey, txtKey, lblPath, txtPath, btnOk });
            AcceptButton = btnOk;
        }
    }
}
