// Data object for copy, cut and drag of cloud files: when Explorer asks for the virtual files on drop or paste, raises DataRequested with the target folder (missing from the first commit).
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CloudClipboard
{
    internal delegate void DataRequestHandler(object sender, string targetPath);

    internal class ClipboardDataObject : DataObject
    {
        private const uint GA_ROOT = 2;

        private string lastTarget;

        public event DataRequestHandler DataRequested;

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(System.Drawing.Point point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        public void Reset()
        {
            lastTarget = null;
        }

        // Explorer reads the descriptor while dragging over it too; the drop (or paste) is when no mouse button is down.
        public override object GetData(string format, bool autoConvert)
        {
            if ((format == "FileGroupDescriptorW" || format == "FileContents") && Control.MouseButtons == MouseButtons.None && DataRequested != null)
            {
                string target = FindTargetFolder();
                if (!string.IsNullOrEmpty(target) && target != lastTarget)
                {
                    lastTarget = target;
                    DataRequested(this, target);
                }
            }
            return base.GetData(format, autoConvert);
        }

        // The folder of the Explorer window (or the desktop) under the cursor, else of the foreground Explorer window.
        private static string FindTargetFolder()
        {
            try
            {
                IntPtr root = GetAncestor(WindowFromPoint(Cursor.Position), GA_ROOT);
                StringBuilder className = new StringBuilder(256);
                GetClassName(root, className, className.Capacity);
                if (className.ToString() == "Progman" || className.ToString() == "WorkerW")
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                return FindExplorerFolder(root) ?? FindExplorerFolder(GetForegroundWindow());
            }
            catch
            {
                return null;
            }
        }

        private static string FindExplorerFolder(IntPtr hWnd)
        {
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            object shell = Activator.CreateInstance(shellType);
            object windows = shellType.InvokeMember("Windows", BindingFlags.InvokeMethod, null, shell, null);
            foreach (object window in (System.Collections.IEnumerable)windows)
            {
                Type windowType = window.GetType();
                long handle = Convert.ToInt64(windowType.InvokeMember("HWND", BindingFlags.GetProperty, null, window, null));
                if (handle != hWnd.ToInt64())
                {
                    continue;
                }
                object document = windowType.InvokeMember("Document", BindingFlags.GetProperty, null, window, null);
                object folder = document.GetType().InvokeMember("Folder", BindingFlags.GetProperty, null, document, null);
                object self = folder.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, folder, null);
                return (string)self.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, self, null);
            }
            return null;
        }
    }
}
