/*
 * Models a folder node in a browsable tree that mixes real directories with virtual ones: the
 * desktop root, special user folders, the drive list, the network root and network servers.
 * Children load lazily: SubFolders and Files fill their caches on first access, and Refresh clears
 * and reloads both. LoadSubFolders chooses its source from the node's path: special folders,
 * logical drives, network computers, server shares or the file system. LoadFiles always reads the
 * file system. Load failures become empty lists, and rename or create report failure as false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ShellCore;
using FileModel;
using Path = System.IO.Path;

namespace FolderModel
{
    internal class FolderItem : ShellItem
    {
        /// <summary>
        /// Serves both as the argument to the display-name lookup and as the key for the node whose
        /// path is the bare UNC prefix.
        /// </summary>
        private const Environment.SpecialFolder NetworkFolder = (Environment.SpecialFolder)18;

        /// <summary>
        /// A null value means the list has not been loaded yet; the accessors below rely on that to
        /// trigger a load.
        /// </summary>
        private List<FolderItem> subFolders;
        private List<FileItem> files;
        private object icon;

        public List<FolderItem> SubFolders()
        {
            // The null check sits outside the lock, so concurrent first calls may each run a load;
            // the lock inside the loader makes those loads run one after another.
            if (subFolders == null)
            {
                LoadSubFolders();
            }
            return subFolders;
        }

        public List<FileItem> Files()
        {
            if (files == null)
            {
                LoadFiles();
            }
            return files;
        }

        /// <summary>
        /// Joins the Name of every ancestor and this node with backslashes, starting at the root,
        /// e.g. A &gt; B &gt; C gives A\B\C. Drives and special folders hold display names in Name,
        /// so the result is a display path and not necessarily a file-system path.
        /// </summary>
        public string BuildFullPath()
        {
            if (GetParent() == null)
            {
                return Name;
            }
            return parent.BuildFullPath() + "\\" + Name;
        }

        public FolderItem(string folderPath, FolderItem parentFolder) : base(parentFolder)
        {
            // A path that starts with three backslashes loses one, so \\\server becomes \\server.
            if (folderPath.StartsWith("\\\\\\"))
            {
                folderPath = folderPath.Substring(1);
            }
            parent = parentFolder;
            path = folderPath;
            // Name is the text after the last separator: \\server gives server, C:\Data gives
            // Data, and a drive root such as C:\ gives an empty string, which the drive loop then
            // overwrites with a display name.
            Name = GetDisplayPath().Substring(GetDisplayPath().LastIndexOf(Path.DirectorySeparatorChar) + 1);
        }

        /// <summary>
        /// Builds virtual nodes for the recognised special folders, taking the path from
        /// Environment.GetFolderPath and the name from the native display-name helper. Only the
        /// Desktop and MyComputer nodes load their children at once. Any other SpecialFolder value
        /// leaves path and Name unset.
        /// </summary>
        public FolderItem(Environment.SpecialFolder specialFolder, FolderItem parentFolder) : base(parentFolder)
        {
            if (specialFolder == Environment.SpecialFolder.DesktopDirectory)
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(Environment.SpecialFolder.DesktopDirectory);
                SetVirtual(true);
                path = folderPath;
                LoadSubFolders();
                return;
            }
            if (specialFolder == Environment.SpecialFolder.Personal)
            {
                string folderPath2 = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(Environment.SpecialFolder.Personal);
                SetVirtual(true);
                path = folderPath2;
                return;
            }
            if (specialFolder == Environment.SpecialFolder.MyPictures)
            {
                string folderPath3 = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(Environment.SpecialFolder.MyPictures);
                SetVirtual(true);
                path = folderPath3;
                return;
            }
            if (specialFolder == Environment.SpecialFolder.MyMusic)
            {
                string folderPath4 = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(Environment.SpecialFolder.MyMusic);
                SetVirtual(true);
                path = folderPath4;
                return;
            }
            if (specialFolder == NetworkFolder)
            {
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(NetworkFolder);
                // The network root uses the bare UNC prefix \\ as its path, which LoadSubFolders
                // and LoadFiles both recognise.
                string text = "\\\\";
                SetVirtual(true);
                path = text;
                return;
            }
            if (specialFolder == Environment.SpecialFolder.MyComputer)
            {
                // LoadSubFolders identifies this node later by comparing its path with the same
                // GetFolderPath result.
                string folderPath5 = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
                Name = Native.NativeMethods.GetSpecialFolderDisplayName(Environment.SpecialFolder.MyComputer);
                SetVirtual(true);
                path = folderPath5;
                LoadSubFolders();
            }
        }

        /// <summary>
        /// Builds the child list while holding a lock on this node. flag stays true when the
        /// children should come from the real directory listing; each virtual branch that supplies
        /// all of its own children clears it.
        /// </summary>
        private void LoadSubFolders()
        {
            try
            {
                lock (this)
                {
                    List<FolderItem> list = new List<FolderItem>();
                    bool flag = true;
                    if (IsVirtual())
                    {
                        // For the desktop, the five special nodes go into list first and flag
                        // stays true. The desktop's real subdirectories are then appended after
                        // them, and the combined list becomes subFolders.
                        if (GetDisplayPath() == Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                        {
                            subFolders = new List<FolderItem>();
                            FolderItem item = new FolderItem(Environment.SpecialFolder.Personal, this);
                            list.Add(item);
                            item = new FolderItem(Environment.SpecialFolder.MyPictures, this);
                            list.Add(item);
                            item = new FolderItem(Environment.SpecialFolder.MyMusic, this);
                            list.Add(item);
                            item = new FolderItem(Environment.SpecialFolder.MyComputer, this);
                            list.Add(item);
                            item = new FolderItem(NetworkFolder, this);
                            list.Add(item);
                        }
                        else if (GetDisplayPath() == Environment.GetFolderPath(Environment.SpecialFolder.MyComputer))
                        {
                            subFolders = new List<FolderItem>();
                            string[] logicalDrives = Environment.GetLogicalDrives();
                            // Each logical drive becomes a virtual child named with its drive
                            // display name, added straight to subFolders.
                            foreach (string text in logicalDrives)
                            {
                                FolderItem item2 = new FolderItem(text, this)
                                {
                                    Name = Native.NativeMethods.GetDriveDisplayName(text)
                                };
                                item2.SetVirtual(true);
                                subFolders.Add(item2);
                            }
                            flag = false;
                        }
                        else if (GetDisplayPath() == "\\\\")
                        {
                            // Each network computer becomes a virtual child at \\name, which the
                            // server-path branch below then expands into shares.
                            string[] array = NetworkBrowsing.NetworkBrowser.GetNetworkComputers();
                            foreach (string text2 in array)
                            {
                                FolderItem item3 = new FolderItem("\\\\" + text2, this);
                                item3.SetVirtual(true);
                                list.Add(item3);
                            }
                            subFolders = list;
                            flag = false;
                        }
                        else if (Regex.IsMatch(GetDisplayPath(), "^\\\\\\\\[^\\\\]+$"))
                        {
                            foreach (ShareModel.NetworkShare item4 in NetworkShares.ShareEnumerator.GetShares(GetDisplayPath()))
                            {
                                // Lists only disk shares and skips those whose root ends in $.
                                // Each share root becomes a non-virtual child, so its own children
                                // come from the file system.
                                if (item4.GetShareType() == ShareModel.NetworkShare.Type.Disk && !item4.GetRoot().FullName.EndsWith("$"))
                                {
                                    FolderItem item5 = new FolderItem(item4.GetRoot().FullName, this);
                                    list.Add(item5);
                                }
                            }
                            subFolders = list;
                            flag = false;
                        }
                    }
                    if (flag)
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(GetDisplayPath());
                        IEnumerable<DirectoryInfo> enumerable;
                        // The ShowHiddenFiles setting, false by default, decides whether
                        // directories with the Hidden attribute are filtered out.
                        if (AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("ShowHiddenFiles", false))
                        {
                            enumerable = directoryInfo.GetDirectories();
                        }
                        else
                        {
                            enumerable = from x in directoryInfo.GetDirectories()
                                where (x.Attributes & FileAttributes.Hidden) == 0
                                select x;
                        }
                        if (enumerable != null)
                        {
                            foreach (DirectoryInfo directoryInfo2 in enumerable)
                            {
                                // Only LastWriteTime is copied to each child; its own children
                                // load on demand.
                                FolderItem folderItem = new FolderItem(directoryInfo2.FullName, this);
                                folderItem.SetModifiedAt(directoryInfo2.LastWriteTime);
                                list.Add(folderItem);
                            }
                        }
                        subFolders = list;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable directory or a failed share lookup, is logged
                // with this folder's path and leaves an empty child list, so callers get an empty
                // list instead of an exception.
                Logging.AppLogger.GetInstance().WriteTaskEntry(Logging.AppLogger.LogLevel.Error, "RefreshLocalFolder", Shared.Helpers.CommonHelpers.GetStatusText(ProcessState.TaskState.Failed), ex.Message, GetDisplayPath(), null);
                subFolders = new List<FolderItem>();
            }
        }

        private void LoadFiles()
        {
            // An empty path and the network root have no files, so both get an empty list without
            // touching the disk; the empty case covers a special folder whose GetFolderPath result
            // is empty.
            if (string.IsNullOrEmpty(GetDisplayPath()) || GetDisplayPath() == "\\\\")
            {
                files = new List<FileItem>();
                return;
            }
            try
            {
                lock (this)
                {
                    List<FileItem> list = new List<FileItem>();
                    DirectoryInfo directoryInfo = new DirectoryInfo(GetDisplayPath());
                    IEnumerable<FileInfo> enumerable;
                    // The same ShowHiddenFiles setting filters out files with the Hidden
                    // attribute.
                    if (AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("ShowHiddenFiles", false))
                    {
                        enumerable = directoryInfo.GetFiles();
                    }
                    else
                    {
                        enumerable = from x in directoryInfo.GetFiles()
                            where (x.Attributes & FileAttributes.Hidden) == 0
                            select x;
                    }
                    foreach (FileInfo fileInfo in enumerable)
                    {
                        FileItem item = new FileItem(this, fileInfo);
                        list.Add(item);
                    }
                    files = list;
                }
            }
            catch (Exception ex)
            {
                // Failures on a bare server path are not logged, but every failure still leaves an
                // empty file list.
                if (!Regex.IsMatch(GetDisplayPath(), "^\\\\\\\\[^\\\\]+$"))
                {
                    Logging.AppLogger.GetInstance().WriteTaskEntry(Logging.AppLogger.LogLevel.Error, "RefreshLocalFolder", Shared.Helpers.CommonHelpers.GetStatusText(ProcessState.TaskState.Failed), ex.Message, GetDisplayPath(), null);
                }
                files = new List<FileItem>();
            }
        }

        /// <summary>
        /// Moves the directory to newName under the same parent; path and Name change only on
        /// success. Cached children keep their old paths until they are reloaded.
        /// </summary>
        internal override bool Rename(string newName)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(GetDisplayPath());
                string text = Path.Combine(directoryInfo.Parent.FullName, newName);
                directoryInfo.MoveTo(text);
                path = text;
                Name = newName;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the directory on disk but leaves the cached child list unchanged; Refresh or a
        /// fresh node is needed to see it.
        /// </summary>
        internal bool CreateSubFolder(string folderName)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(GetDisplayPath());
                directoryInfo.CreateSubdirectory(folderName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears both caches, then reloads files and subfolders at once instead of waiting for the
        /// next access.
        /// </summary>
        internal void Refresh()
        {
            files = null;
            subFolders = null;
            LoadFiles();
            LoadSubFolders();
        }

        /// <summary>
        /// Compares against Name, so drives and special folders match by display name. Loads
        /// children on first use; with duplicate names the first in list order wins, and null means
        /// no match.
        /// </summary>
        public FolderItem FindChild(string childName)
        {
            foreach (FolderItem folderItem in SubFolders())
            {
                if (folderItem.Name == childName)
                {
                    return folderItem;
                }
            }
            return null;
        }
    }
}
