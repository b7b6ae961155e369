// The one-line text prompt that the explorer panes call as TextInputDialog (missing from the first commit); shown by Dialogs2.InputBox.
using System.Windows.Forms;

namespace TextInput
{
    internal static class TextInputDialog
    {
        public static DialogResult InputBox(string caption, string prompt, ref string value)
        {
            return UserInterface.Dialogs2.InputBox(prompt, caption, ref value) ? DialogResult.OK : DialogResult.Cancel;
        }

        public static DialogResult Show(string caption, string prompt, ref string value)
        {
            return InputBox(caption, prompt, ref value);
        }
    }
}
