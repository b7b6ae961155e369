// The password dialogs of the encrypted files (missing from the first commit): asked before decrypting a
// download (PasswordDialog) and before an encrypted upload (EncryptionDialog, which also asks whether to encrypt the names).
using System.Windows.Forms;

namespace PasswordPrompt
{
    public class PasswordDialog : Form
    {
        private readonly TextBox passwordBox = new TextBox { Left = 10, Top = 30, Width = 300, UseSystemPasswordChar = true };
        protected readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };

        public string Password => passwordBox.Text;

        public PasswordDialog()
        {
            Text = Configuration2.Localizer.GetInstance()["PASSWORD"];
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(320, 120);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Configuration2.Localizer.GetInstance()["CANCEL"], DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(new Label { Text = Configuration2.Localizer.GetInstance()["PASSWORD"], Left = 10, Top = 8, Width = 300 });
            Controls.Add(passwordBox);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}

namespace Dialogs
{
    public class EncryptionDialog : PasswordPrompt.PasswordDialog
    {
        private readonly CheckBox namesBox = new CheckBox { Left = 10, Top = 58, Width = 300 };

        public bool EncryptFileNames => namesBox.Checked;

        public EncryptionDialog()
        {
            namesBox.Text = Configuration2.Localizer.GetInstance()["ENCRYPTFILENAMES"];
            Controls.Add(namesBox);
        }
    }
}
