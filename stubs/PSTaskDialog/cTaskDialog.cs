// Stand-in for PSTaskDialog (not served by any registry): only the members CydeTro calls.
using System.Drawing;
using System.Windows.Forms;

namespace PSTaskDialog
{
    /// <summary>Icons of the dialog; CydeTro passes them also as the numbers 2 (Warning) and 4 (None).</summary>
    public enum eSysIcons { Information = 0, Question = 1, Warning = 2, Error = 3, None = 4 }

    /// <summary>A task dialog drawn with plain WinForms controls.</summary>
    public static class cTaskDialog
    {
        /// <summary>Kept for the callers; this dialog is always the WinForms emulation.</summary>
        public static bool ForceEmulationMode { get; set; }

        /// <summary>Whether the verification check box was ticked when the last dialog closed.</summary>
        public static bool VerificationChecked { get; private set; }

        /// <summary>
        /// Shows one button per "|"-separated entry of commandButtons (an entry's further lines are shown in
        /// the button under its first line) and returns the index of the pressed one, or -1 for Cancel / close.
        /// </summary>
        public static int ShowCommandBox(IWin32Window owner, string title, string mainInstruction, string content,
            string expandedInfo, string footer, string verificationText, string commandButtons, bool showCancelButton,
            eSysIcons mainIcon, eSysIcons footerIcon)
        {
            int result = -1;
            using (var form = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10),
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            })
            {
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
                form.Controls.Add(layout);
                AddText(layout, mainInstruction, mainIcon, new Font(form.Font.FontFamily, form.Font.Size * 1.3f, FontStyle.Bold));
                AddText(layout, content, eSysIcons.None, null);
                AddText(layout, expandedInfo, eSysIcons.None, null);
                var commands = string.IsNullOrEmpty(commandButtons) ? new string[0] : commandButtons.Split('|');
                for (int i = 0; i < commands.Length; i++)
                {
                    int index = i;
                    var button = new Button
                    {
                        Text = commands[i].Replace("\r", "").Replace("\n", "\r\n"), TextAlign = ContentAlignment.MiddleLeft,
                        AutoSize = true, MinimumSize = new Size(440, 0), Padding = new Padding(6), Margin = new Padding(3, 3, 3, 6),
                    };
                    button.Click += (s, e) => { result = index; form.Close(); };
                    layout.Controls.Add(button);
                }
                var verification = new CheckBox { Text = verificationText, AutoSize = true, Visible = !string.IsNullOrEmpty(verificationText) };
                layout.Controls.Add(verification);
                AddText(layout, footer, footerIcon, null);
                if (showCancelButton)
                {
                    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
                    cancel.Click += (s, e) => { result = -1; form.Close(); };
                    form.CancelButton = cancel;
                    layout.Controls.Add(cancel);
                }
                form.ShowDialog(owner);
                VerificationChecked = !string.IsNullOrEmpty(verificationText) && verification.Checked;
            }
            return result;
        }

        static void AddText(FlowLayoutPanel layout, string text, eSysIcons icon, Font font)
        {
            if (string.IsNullOrEmpty(text)) return;
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var image = Icon(icon);
            if (image != null) row.Controls.Add(new PictureBox { Image = image.ToBitmap(), Size = image.Size });
            row.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(440, 0), Font = font ?? layout.Font });
            layout.Controls.Add(row);
        }

        static Icon Icon(eSysIcons icon)
        {
            switch (icon)
            {
                case eSysIcons.Information: return SystemIcons.Information;
                case eSysIcons.Question: return SystemIcons.Question;
                case eSysIcons.Warning: return SystemIcons.Warning;
                case eSysIcons.Error: return SystemIcons.Error;
                default: return null;
            }
        }
    }
}
