/*
 * Models remote SFTP directories as nodes of the application's folder tree, with each directory's
 * Id holding its full remote path. IsLoaded lists a directory through the plugin's shared SFTP
 * client and rebuilds its child directories and file entries. Rename, move, create and delete call
 * the server first, then adjust the in-memory tree; UpdatePaths then re-derives the Ids of all
 * descendants from their parents. Copying runs a remote cp -r over the SSH shell client, and
 * uploads are handed to a transfer object once the listing is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Errors;
using FileSystem;
using Folders;
using Items;
using Logging;
using Results2;
using SftpConnector;
using SftpTransfers;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Transfers2;

namespace SftpTree {
	internal class SftpDirectory : Folder {
		string HostPath;
		List<FileEntry> BaseFileList;
		Dictionary<string, object> metadata;

		/// <summary>
		/// SftpDirectory
		/// </summary>
		public SftpDirectory (string Id, string HostPath, SftpPlugin Host) {
			this.parentFolder2 = null;
			SetHost (Host);
			this.Id = Id;
			this.HostPath = HostPath;
			if (this.Id == "/") {
				SetName (null);
				this.Size = 0;
				SetCreatedAt (DateTime.Now);
				SetModifiedAt (DateTime.Now);

				Name = "ROOT";
			}
		}

		/// <summary>
		/// SftpDirectory
		/// </summary>
		public SftpDirectory (string Id, SftpPlugin Host) {
			this.parentFolder2 = null;
			SetHost (Host);
			this.Id = Id;
			IsLoaded ();
		}

		/// <summary>
		/// SftpDirectory
		/// </summary>
		public SftpDirectory (ISftpFile FileInformation, Folder Parent) {
			this.parentFolder2 = Parent;
			SetName (Parent.Id);
			SetHost (((SftpDirectory) Parent).GetHost ());
			SetData (FileInformation);
		}

		/// <summary>
		/// Walks up the parents, recreating a parent from the stored parent path when the link is
		/// missing. Example: the root has no parent and Name "ROOT", so its child "docs" yields
		/// "ROOT/docs".
		/// </summary>
		public override string GetDisplayPath () {
			if (parentFolder2 == null && GetName () != null) {
				parentFolder2 = new SftpDirectory (GetName (), (SftpPlugin) GetHost ());
			}
			if (parentFolder2 != null) {
				return parentFolder2.GetDisplayPath () + "/" + Name;
			} else if (Name != "/") {
				return Name;
			} else {
				return "";
			}
		}

		/// <summary>
		/// Both created and modified times come from the entry's last write time, and Id becomes
		/// the entry's full remote path.
		/// </summary>
		void SetData (ISftpFile FileInformation) {
			if (this.Id == "/") {
				SetName (null);
				this.Size = 0;
				SetCreatedAt (DateTime.Now);
				SetModifiedAt (DateTime.Now);

				Name = "";
				return;
			}
			Name = FileInformation.Name;
			SetCreatedAt (FileInformation.LastWriteTime);
			SetModifiedAt (FileInformation.LastWriteTime);
			Size = FileInformation.Length;
			Id = FileInformation.FullName;
		}

		/// <summary>
		/// Locks this node so concurrent refreshes do not interleave. New lists are built first and
		/// applied only after the whole listing is read, so a failing listing is logged, returns
		/// false and leaves the earlier children in place.
		/// </summary>
		public override bool IsLoaded () {
			try {
				lock (this) {
					List<FileEntry> dataList = new List<FileEntry> ();
					List<Folder> folderList = new List<Folder> ();

					var files = ((SftpPlugin) GetHost ()).GetSftpSession ().ListDirectory (Id, null);

					foreach (var file in files) {
						// The server listing includes the current and parent directory entries,
						// which would otherwise become children.
						if (file.Name == "." || file.Name == "..") {
							continue;
						}

						// 拆分文件
						if (file.IsDirectory) {
							SftpDirectory fd = new SftpDirectory (file, this);
							folderList.Add (fd);
							continue;
						}
						OneDriveItem ff = new OneDriveItem (file, this);
						dataList.Add (ff);
					}

					MergeSubFolders (folderList);
					SetFiles (dataList);
					return true;
				}
			} catch {
				AppLogger.GetInstance ().WriteEntry (AppLogger.LogLevel.Status, "Error refreshing SFTP folder " + (Name != null ? Name : ""));
				return false;
			}
		}

		/// <summary>
		/// Recomputes Id from the parent with a trailing slash; for example, parent "/a/" and name
		/// "b" give "/a/b/". It then rebuilds the file Ids and recurses into the subfolders.
		/// </summary>
		internal void UpdatePaths () {
			SetName (GetParentFolder ().Id);
			Id = GetParentFolder ().Id.TrimEnd ('/') + "/" + Name + "/";

			if (GetFiles () != null) {
				foreach (FileEntry d in GetFiles ()) {
					((OneDriveItem) d).RebuildId ();
				}
			}

			if (GetSubFolders () != null) {
				foreach (Folder bd in GetSubFolders ()) {
					((SftpDirectory) bd).UpdatePaths ();
				}
			}
		}

		public override Result Rename (string name) {
			try {
				if (parentFolder2 == null) {
					return false;
				}
				// Swaps the last path segment. Example: Id "/a/b/" trims to "/a/b", whose last "/"
				// is at index 2, so renaming to "c" gives "/a/c". The root has no parent and is
				// refused above.
				string path = Id.Substring (0, Id.TrimEnd ('/').LastIndexOf ("/")) + "/" + name;
				((SftpPlugin) GetHost ()).GetSftpSession ().RenameFile (Id, path);
				Name = name;
				Id = path + "/";
				UpdatePaths ();
				return true;
			} catch (Exception e) {
				return new FailureResult (e.Message);
			}
		}

		/// <summary>
		/// Refuses the root and a move into the current parent. After the server rename, the node
		/// is taken out of the old parent's subfolder list, added to the target's, and its Id tree
		/// is rebuilt.
		/// </summary>
		public override Result MoveTo (Folder Target) {
			if (parentFolder2 == null) {
				return false;
			}
			if ((object) Target == (object) GetParentFolder ()) {
				return false;
			}
			try {
				string path = Target.Id + "/" + Name;
				((SftpPlugin) GetHost ()).GetSftpSession ().RenameFile (Id, path);
				Id = path;
				if (parentFolder2 != null && parentFolder2.GetSubFolders () != null) {
					parentFolder2.GetSubFolders ().Remove (this);
				}
				parentFolder2 = Target;
				SetName (Target.Id);
				if (Target.GetSubFolders () != null) {
					Target.GetSubFolders ().Add (this);
				}
				UpdatePaths ();
				return true;
			} catch (Exception e) {
				return new FailureResult (e.Message);
			}
		}

		/// <summary>
		/// 创建文件夹
		/// </summary>
		public override Result CreateFolder (string name) {
			// An existing subfolder with that name counts as success without contacting the
			// server; otherwise the listing is refreshed so the new folder appears.
			if (FindSubFolder (name) != null) {
				return true;
			}
			try {
				string path = Id + "/" + name;
				((SftpPlugin) GetHost ()).GetSftpSession ().CreateDirectory (path);
				IsLoaded ();
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Removes the directory on the server and unlinks it from its parent's subfolder list;
		/// DeleteRecursive calls this last, after the contents are gone.
		/// </summary>
		private void CleanUp () {
			((SftpPlugin) GetHost ()).GetSftpSession ().DeleteDirectory (Id);
			if (parentFolder2 != null && parentFolder2.GetSubFolders () != null) {
				parentFolder2.GetSubFolders ().Remove (this);
			}
		}

		public override Result Delete () {
			// 根目录是云盘的
			if (parentFolder2 == null) {
				return false;
			}
			try {
				return DeleteRecursive ();
			} catch (Exception e) {
				return new FailureResult (e.Message);
			}
		}

		/// <summary>
		/// Refreshes the listing first so the delete works on current contents, then stops at the
		/// first child that fails.
		/// </summary>
		public bool DeleteRecursive () {
			try {
				// 先进入这个文件夹，并读取并缓存记录
				IsLoaded ();
				// 删除右键文件夹下面的目录
				List<Folder> CacheFolders = GetSubFolders ();
				lock (CacheFolders) {
					// Always deletes index 0, with the number of passes fixed at the start. Each
					// subfolder's CleanUp removes it from this list, so the next pass meets the
					// next child.
					for (int i = CacheFolders.Count; i > 0; i--) {
						if (!(CacheFolders[0] as SftpDirectory).DeleteRecursive ()) {
							return false;
						}
					}
				}
				List<FileEntry> CacheDatas = GetFiles ();
				lock (CacheDatas) {
					//如果这个文件夹下面存在文件就删除文件
					for (int i = CacheDatas.Count; i > 0; i--) {
						if (!CacheDatas[0].Delete ()) {
							return false;
						}
					}
				}

				// 删除这个文件夹
				CleanUp ();
				return true;
			} catch {
				return false;
			}
		}

		public override Result CopyTo (Folder Target) {
			// Both paths are shell-quoted. A nonzero exit status throws with the command's error
			// output, and on success the target is re-listed so the copy shows up.
			SshCommand Result = ((SftpPlugin) GetHost ()).GetScpSession ().RunCommand ("cp -r " + QuoteArgument (Id) + " " + QuoteArgument (Target.Id));
			bool Value = Result.ExitStatus == 0 ? true : false;
			if (!Value) {
				throw new Exception (Result.Error);
			}
			Target.IsLoaded ();
			return Value;
		}

		/// <summary>
		/// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
		/// reads it literally; for example, it's becomes 'it'\''s', and null becomes ''.
		/// </summary>
		static string QuoteArgument (string value) {
			if (value == null) {
				value = "";
			}
			return "'" + value.Replace ("'", "'\\''") + "'";
		}

		public override FileTransferBase AddFile (Stream fileStream, string name, long length, DateTime dateCreated, DateTime dateModified, string sampleHash = "") {
			lock (this) {
				// The listing is loaded only if the files were never read; if it cannot be loaded,
				// no transfer is created and null is returned.
				if (GetFiles () == null && !IsLoaded ()) {
					return null;
				}
			}
			return new AsyncStreamDownload (this, fileStream, name, length, dateCreated, dateModified);
		}

		public override void Save () {

		}

		public override string GetDisplayName () {
			return "";
		}
	}
}
