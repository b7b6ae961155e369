// Win32 declarations that the shell views, list views and icon cache call (missing from the first commit).
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Native
{
    internal static partial class NativeMethods
    {
        private const uint SHGFI_DISPLAYNAME = 0x200;
        private const uint SHGFI_PIDL = 0x8;
        private const uint FSCTL_SET_SPARSE = 0x900C4;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ShellFileInfo
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        public struct HResult
        {
            public int Value;

            public bool Failed()
            {
                return Value < 0;
            }
        }

        // IImageList; the unused slots before GetIcon and GetIconSize keep the vtable order.
        [ComImport]
        [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface ShellImageFactory
        {
            void Add();
            void ReplaceIcon();
            void SetOverlayImage();
            void Replace();
            void AddMasked();
            void Draw();
            void Remove();
            [PreserveSig]
            int GetIcon(int i, int flags, ref IntPtr picon);
            void GetImageInfo();
            void Copy();
            void Merge();
            void Clone();
            void GetImageRect();
            [PreserveSig]
            int GetIconSize(ref int cx, ref int cy);
        }

        // HDITEM, read and written through HDM_GETITEM/HDM_SETITEM to show the sort arrow.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LvColumn
        {
            [Flags]
            public enum Mask : uint
            {
                Format = 0x4
            }

            [Flags]
            public enum Format
            {
                SortDown = 0x200,
                SortUp = 0x400
            }

            public Mask mask;
            public int cxy;
            public IntPtr pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public Format fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
            public uint type;
            public IntPtr pvFilter;
            public uint state;
        }

        // An LVITEM: message 4139 (LVM_SETITEMSTATE) reads its state and state mask.
        public struct LVITEMPOS
        {
            public int mask;
            public int item;
            public int subItem;
            public int state;
            public int stateMask;
            public IntPtr text;
            public int textMax;
            public int image;
            public IntPtr param;
            public int indent;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessagePtr(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessageHDItem(IntPtr hWnd, uint msg, IntPtr wParam, ref LvColumn lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessageLVITEMPOS(HandleRef hWnd, int msg, int wParam, ref LVITEMPOS lParam);

        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        private static extern int SetWindowThemeNative(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        // The explorer look is a Windows theme: where uxtheme is missing (Mono) the views keep the default look.
        public static int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList)
        {
            try { return SetWindowThemeNative(hWnd, pszSubAppName, pszSubIdList); }
            catch (DllNotFoundException) { return 0; }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        public static extern int SHGetFileInfoByPidl(IntPtr pidl, uint dwFileAttributes, out ShellFileInfo psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        public static extern int SHGetImageList(int iImageList, ref Guid riid, out ShellImageFactory ppv);

        [DllImport("shell32.dll")]
        public static extern HResult SHGetFolderLocation(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwReserved, out IntPtr ppidl);

        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr pv);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        public static string GetSpecialFolderDisplayName(Environment.SpecialFolder folder)
        {
            IntPtr pidl;
            if (SHGetFolderLocation(IntPtr.Zero, (int)folder, IntPtr.Zero, 0, out pidl).Failed())
            {
                return null;
            }
            ShellFileInfo info;
            SHGetFileInfoByPidl(pidl, 0, out info, (uint)Marshal.SizeOf(typeof(ShellFileInfo)), SHGFI_PIDL | SHGFI_DISPLAYNAME);
            CoTaskMemFree(pidl);
            return info.szDisplayName;
        }

        public static string GetDriveDisplayName(string drive)
        {
            ShellFileInfo info = new ShellFileInfo();
            SHGetFileInfo(drive, 0, ref info, (uint)Marshal.SizeOf(typeof(ShellFileInfo)), SHGFI_DISPLAYNAME);
            return info.szDisplayName;
        }

        // Marks a file that segmented downloads write in parallel as sparse (NTFS only).
        public static void PrepareFile(SafeFileHandle handle)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            int returned;
            DeviceIoControl(handle, FSCTL_SET_SPARSE, IntPtr.Zero, 0, IntPtr.Zero, 0, out returned, IntPtr.Zero);
        }
    }
}
