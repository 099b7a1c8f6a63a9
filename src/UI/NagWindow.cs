/*
 * A top-most reminder window that closes by itself. Print jobs call it from worker threads, so
 * each window runs its own message loop on a new STA thread and the caller returns at once.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VeltaVo.UI
{
    public class NagWindow : Form
    {
        private readonly System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer();

        private NagWindow(string message, int seconds)
        {
            this.Text = "VeltaVo";
            this.BackColor = SystemColors.ButtonHighlight;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(460, 130);

            var lblMessage = new Label
            {
                Text = message,
                ForeColor = Color.Firebrick,
                Location = new Point(12, 12),
                Size = new Size(436, 70),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var btnClose = new Button { Text = "OK / موافق", Location = new Point(178, 90), Size = new Size(104, 28) };
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(lblMessage);
            this.Controls.Add(btnClose);
            this.AcceptButton = btnClose;

            closeTimer.Interval = Math.Max(1, seconds) * 1000;
            closeTimer.Tick += (s, e) => this.Close();
            closeTimer.Start();
        }

        /// <summary>
        /// Shows the message for the given number of seconds without blocking the caller.
        /// </summary>
        public static void ShowNag(string message, int seconds)
        {
            var thread = new Thread(() =>
            {
                using (var nag = new NagWindow(message, seconds))
                {
                    Application.Run(nag);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) closeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
