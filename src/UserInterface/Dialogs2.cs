// The static dialog helpers that CydeTro calls as Dialogs2 (missing from the first commit): WinForms message, input, login and browser dialogs.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UserInterface
{
    public static class Dialogs2
    {
        public static DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static bool InputBox(string prompt, string title, ref string value, bool password = false)
        {
            string[] values = Prompt(title, null, new[] { prompt }, new[] { value }, password ? 0 : -1);
            if (values == null) return false;
            value = values[0];
            return true;
        }

        public static bool ShowLoginDialog(ref string user, ref string password, ref string code, Image logo, string title, bool askCode)
        {
            string[] labels = askCode ? new[] { "User", "Password", "Code (if any)" } : new[] { "User", "Password" };
            string[] values = Prompt(title, logo, labels, new[] { user, password, code }, 1);
            if (values == null) return false;
            user = values[0];
            password = values[1];
            if (askCode) code = values[2];
            return true;
        }

        public static bool GetCloudProvider(ref string server, ref string user, ref string password, ref int port, ref string keyFile, ref string keyPassword)
        {
            using (var form = new App.Sftp.SftpLoginForm(server, user, password, port, keyFile, keyPassword))
            {
                if (form.ShowDialog() != DialogResult.OK) return false;
                server = form.Server; user = form.User; password = form.Password;
                port = form.Port; keyFile = form.PrivateKeyFile; keyPassword = form.KeyPassword;
                return true;
            }
        }

        // Shows the page in a browser window; every navigation goes to onNavigate, and the window closes when it returns true.
        public static bool ShowBrowserDialog(string url, string title, int width, int height, Func<string, bool> onNavigate, bool unused = false, Image icon = null)
        {
            bool done = false;
            using (var form = new Form { Text = title, Width = width, Height = height, StartPosition = FormStartPosition.CenterScreen })
            using (var browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true })
            {
                if (icon is Bitmap bitmap) form.Icon = Icon.FromHandle(bitmap.GetHicon());
                browser.Navigated += (s, e) =>
                {
                    if (!done && onNavigate(e.Url.ToString()))
                    {
                        done = true;
                        form.Close();
                    }
                };
                form.Controls.Add(browser);
                form.Shown += (s, e) => browser.Navigate(url);
                form.ShowDialog();
            }
            return done;
        }

        public static void CloseActiveDialogs()
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            foreach (System.Windows.Window window in app.Windows.Cast<System.Windows.Window>().ToList())
            {
                if (window != app.MainWindow) window.Close();
            }
        }

        public static void ShowMainWindow()
        {
            var app = System.Windows.Application.Current;
            app?.Dispatcher.BeginInvoke((Action)(() =>
            {
                var window = app.MainWindow;
                if (window == null) return;
                if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal;
                window.Show();
                window.Activate();
            }));
        }

        // A small form of labelled text boxes; returns the texts, or null when cancelled.
        private static string[] Prompt(string title, Image logo, string[] labels, string[] values, int passwordIndex)
        {
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, Width = 400 })
            {
                int top = 10;
                if (logo != null)
                {
                    form.Controls.Add(new PictureBox { Image = logo, Left = 10, Top = top, Width = logo.Width, Height = logo.Height });
                    top += logo.Height + 6;
                }
                var boxes = new TextBox[labels.Length];
                for (int i = 0; i < labels.Length; i++)
                {
                    var label = new Label { Text = labels[i], Left = 10, Top = top + 3, AutoSize = true };
                    form.Controls.Add(label);
                    int left = Math.Max(135, label.PreferredWidth + 15); // the whole label shows, its box after it
                    boxes[i] = new TextBox { Left = left, Top = top, Width = 370 - left, Text = i < values.Length ? values[i] : "", UseSystemPasswordChar = i == passwordIndex };
                    form.Controls.Add(boxes[i]);
                    top += 28;
                }
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 214, Top = top + 6 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 295, Top = top + 6 };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.ClientSize = new Size(380, top + 40);
                return form.ShowDialog() == DialogResult.OK ? boxes.Select(b => b.Text).ToArray() : null;
            }
        }
    }
}
