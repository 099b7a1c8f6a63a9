/*
 * The modal dialog that shows this machine's HWID, so the user can copy it and ask for a key, and
 * takes the activation key. It only returns what was typed; ActivationManager checks it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VeltaVo.UI
{
    public class ActivationInput : Form
    {
        private readonly TextBox txtKey;

        private ActivationInput(string hwid)
        {
            this.Text = "Activate / تفعيل";
            this.BackColor = SystemColors.ButtonHighlight;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(400, 170);

            var lblHwid = new Label { Text = "System HWID / معرف الجهاز:", AutoSize = true, Location = new Point(12, 12) };
            var txtHwid = new TextBox { Text = hwid, ReadOnly = true, Location = new Point(12, 32), Size = new Size(376, 20) };
            var lblKey = new Label { Text = "Activation Key / مفتاح التفعيل:", AutoSize = true, Location = new Point(12, 66) };
            txtKey = new TextBox { Location = new Point(12, 86), Size = new Size(376, 20) };
            var btnOk = new Button { Text = "OK / موافق", DialogResult = DialogResult.OK, Location = new Point(176, 128), Size = new Size(104, 28) };
            var btnCancel = new Button { Text = "Cancel / إلغاء", DialogResult = DialogResult.Cancel, Location = new Point(284, 128), Size = new Size(104, 28) };

            this.Controls.AddRange(new Control[] { lblHwid, txtHwid, lblKey, txtKey, btnOk, btnCancel });
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.ActiveControl = txtKey;
        }

        /// <summary>
        /// Returns the key typed when OK is pressed; Cancel or closing the dialog returns null.
        /// </summary>
        public static string Show(string hwid)
        {
            using (var dialog = new ActivationInput(hwid))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.txtKey.Text : null;
            }
        }
    }
}
