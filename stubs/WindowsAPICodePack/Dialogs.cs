// Stand-in for the Windows API Code Pack (not served by any registry): only the members CydeTro calls.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    /// <summary>Base of the common file dialogs.</summary>
    public abstract class CommonFileDialog : IDisposable
    {
        /// <summary>True on Windows Vista or later, where these dialogs exist.</summary>
        public static bool IsPlatformSupported =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;

        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        /// <summary>The chosen path, set when ShowDialog returns Ok.</summary>
        public string FileName { get; protected set; }

        public abstract CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle);

        public CommonFileDialogResult ShowDialog() => ShowDialog(IntPtr.Zero);

        public virtual void Dispose() { }

        /// <summary>An owner window given by its handle.</summary>
        protected sealed class Owner : IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }

    /// <summary>Picks a file or, with IsFolderPicker, a folder (here through the WinForms dialogs).</summary>
    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public override CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            var owner = ownerWindowHandle == IntPtr.Zero ? null : new Owner(ownerWindowHandle);
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? "", Description = Title ?? "", ShowNewFolderButton = true })
                    return Finish(dialog.ShowDialog(owner), dialog.SelectedPath);
            }
            using (var dialog = new OpenFileDialog { InitialDirectory = InitialDirectory ?? "", Title = Title ?? "" })
                return Finish(dialog.ShowDialog(owner), dialog.FileName);
        }

        CommonFileDialogResult Finish(DialogResult result, string path)
        {
            if (result != DialogResult.OK) return CommonFileDialogResult.Cancel;
            FileName = path;
            return CommonFileDialogResult.Ok;
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    // CydeTro only has a using of this namespace.
    internal static class NamespaceMarker { }
}
