/*
 * A fixed-size About dialog showing the program name and the executing assembly's version, centred
 * on its parent and closed with its OK button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SolraTor
{
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "About Sydetec";
            ClientSize = new Size(300, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            var lbl = new Label { Location = new Point(12, 12), Size = new Size(276, 45), Text = "Sydetec\nVersion " + Assembly.GetExecutingAssembly().GetName().Version };
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 68) };
            Controls.AddRange(new Control[] { lbl, btnOk });
            // OK carries DialogResult.OK, so clicking it or pressing Enter closes a dialog shown
            // with ShowDialog.
            AcceptButton = btnOk;
        }
    }
}
