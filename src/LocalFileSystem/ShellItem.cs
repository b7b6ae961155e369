/*
 * A file-system entry that stores its parent folder, its path and a virtual flag, and can delete
 * itself through a shell file operation. MoveToRecycleBin builds that operation from the display
 * path and a user setting, runs it, and on success removes the entry from its parent's folder or
 * file list so the in-memory tree matches the disk. Rename fails in this base class and is left
 * for subclasses to override.
 */
using System;
using ShellOperations;

namespace ShellCore
{
    internal class ShellItem : FileEntries.StorageEntry
    {
        private bool isVirtual;
        protected FolderModel.FolderItem parent;
        protected string path;

        public override string GetDisplayPath()
        {
            return path;
        }

        public bool IsVirtual()
        {
            return isVirtual;
        }

        public void SetVirtual(bool value)
        {
            isVirtual = value;
        }

        public FolderModel.FolderItem GetParent()
        {
            return parent;
        }

        public ShellItem(FolderModel.FolderItem parentFolder)
        {
            parent = parentFolder;
        }

        /// <summary>
        /// The base version always returns false, so entry types that cannot be renamed need no
        /// code of their own.
        /// </summary>
        internal virtual bool Rename(string newName)
        {
            return false;
        }

        internal bool MoveToRecycleBin()
        {
            // Virtual entries are refused before anything reaches the disk.
            if (IsVirtual())
            {
                return false;
            }
            try
            {
                ShellFileOperation operation = new ShellFileOperation();
                operation.SourceFiles = new string[]
                {
                    GetDisplayPath()
                };
                // Delete needs no destination, so this is a single empty string.
                operation.DestinationFiles = new string[]
                {
                    ""
                };
                operation.Operation = ShellFileOperation.FileOperationType.Delete;
                operation.Flags = ShellFileOperation.FileOperationFlags.NoConnectedElements | ShellFileOperation.FileOperationFlags.NoConfirmation;
                // AllowUndo is added only when the DeleteNoBin setting is false; when it is true,
                // the operation runs without that flag.
                if (!AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("DeleteNoBin"))
                {
                    operation.Flags |= ShellFileOperation.FileOperationFlags.AllowUndo;
                }
                operation.OwnerWindow = IntPtr.Zero;
                if (operation.Execute())
                {
                    // The list update runs only after Execute succeeds. Folders are removed from
                    // their parent's SubFolders, and any other entry is cast to FileItem and
                    // removed from Files.
                    if (this is FolderModel.FolderItem)
                    {
                        ((FolderModel.FolderItem)this).GetParent().SubFolders().Remove((FolderModel.FolderItem)this);
                    }
                    else
                    {
                        ((FileModel.FileItem)this).GetParent().Files().Remove((FileModel.FileItem)this);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                // Any exception, whether from the shell call, the settings lookup or the list
                // update, is reported as a plain false.
                return false;
            }
        }
    }
}
