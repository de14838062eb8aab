/*
 * Small top-most window that shows Action followed by Email and closes itself once a Windows Forms
 * timer of Duration fires.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utils
{
    public class MessageToGo : Form
    {
        Label lblMessage = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        Timer timer = new Timer();

        public string Email { get; set; }
        public string Action { get; set; }
        public TimeSpan Duration { get; set; }

        public MessageToGo()
        {
            Text = "Sydetec";
            ClientSize = new Size(320, 60);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Controls.Add(lblMessage);
            // Tick is raised on the UI thread, so Close can be called directly from it.
            timer.Tick += (s, e) => Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Action, Email and Duration are read only here, on first load, so they must be set
            // before the form is shown.
            lblMessage.Text = Action + " " + Email;
            // A timer interval must be positive, so a zero or negative Duration becomes 1 ms and
            // the window closes almost at once.
            timer.Interval = Math.Max(1, (int)Duration.TotalMilliseconds);
            timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
