// SHFileOperation wrapper that ShellItem uses to delete to the recycle bin (missing from the first commit; Windows only).
using System;
using System.Runtime.InteropServices;

namespace ShellOperations
{
    internal class ShellFileOperation
    {
        public enum FileOperationType : uint
        {
            Delete = 3
        }

        [Flags]
        public enum FileOperationFlags : ushort
        {
            NoConfirmation = 0x10,
            AllowUndo = 0x40,
            NoConnectedElements = 0x2000
        }

        // SHFILEOPSTRUCT is packed to 1 byte in 32-bit processes and to 8 in 64-bit ones.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct ShFileOpStruct32
        {
            public IntPtr hwnd;
            public FileOperationType wFunc;
            public string pFrom;
            public string pTo;
            public FileOperationFlags fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShFileOpStruct64
        {
            public IntPtr hwnd;
            public FileOperationType wFunc;
            public string pFrom;
            public string pTo;
            public FileOperationFlags fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation32(ref ShFileOpStruct32 lpFileOp);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation64(ref ShFileOpStruct64 lpFileOp);

        public string[] SourceFiles;
        public string[] DestinationFiles;
        public FileOperationType Operation;
        public FileOperationFlags Flags;
        public IntPtr OwnerWindow;

        // The shell takes lists of paths separated and ended by null characters.
        private static string ToMultiString(string[] paths)
        {
            return paths == null ? "\0" : string.Join("\0", paths) + "\0\0";
        }

        public bool Execute()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && Operation == FileOperationType.Delete)
            {
                // No shell and no recycle bin off Windows: the items are deleted directly.
                foreach (string path in SourceFiles)
                {
                    if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true); else System.IO.File.Delete(path);
                }
                return true;
            }
            if (IntPtr.Size == 4)
            {
                ShFileOpStruct32 op = new ShFileOpStruct32 { hwnd = OwnerWindow, wFunc = Operation, pFrom = ToMultiString(SourceFiles), pTo = ToMultiString(DestinationFiles), fFlags = Flags };
                return SHFileOperation32(ref op) == 0 && !op.fAnyOperationsAborted;
            }
            ShFileOpStruct64 op64 = new ShFileOpStruct64 { hwnd = OwnerWindow, wFunc = Operation, pFrom = ToMultiString(SourceFiles), pTo = ToMultiString(DestinationFiles), fFlags = Flags };
            return SHFileOperation64(ref op64) == 0 && !op64.fAnyOperationsAborted;
        }
    }
}
