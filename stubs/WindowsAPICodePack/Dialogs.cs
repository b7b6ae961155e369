// Stand-in for the Windows API Code Pack (not served by any registry): only the members CydeTro calls.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { Ok = 1, Cancel = 2 }

    public static class CommonFileDialog
    {
        /// <summary>True on Windows Vista or later, where these dialogs exist.</summary>
        public static bool IsPlatformSupported =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
    }

    /// <summary>Picks a folder (here through the WinForms folder dialog).</summary>
    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        /// <summary>The chosen path, set when ShowDialog returns Ok.</summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? "", ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog(NativeWindow.FromHandle(ownerWindowHandle)) != DialogResult.OK) return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose() { }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    // CydeTro only has a using of this namespace.
    internal static class NamespaceMarker { }
}
