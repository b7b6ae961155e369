/*
 * Defines an abstract storage node that holds a name, id, parent folder, host and path, with
 * virtual defaults for kind, description, tags, details, sharing and in-use state that subclasses
 * may override. CopyFrom refreshes an existing node from another in place. Rename, Delete, MoveTo,
 * CopyTo, Save and the display name are left to subclasses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Folders;
using Actions;
using FileEntries;
using Hashing;
using Results2;

namespace Core
{
    public abstract class StorageNode : StorageEntry
    {
        #region Properties
        private string name;
        public string GetName() => name;
        protected void SetName(string a) => name = a;

        #region OriginalId
        private string id;
        public string Id { get => id; protected set => id = value; }
        #endregion
        #region Generation
        /// <summary>
        /// Has no setter, so it is assigned only by subclasses or by CopyFrom.
        /// </summary>
        protected Folder parentFolder2;
        public Folder GetParentFolder() => parentFolder2;
        #endregion
        #region Parent
        CloudSearch.CloudDrive2 host;
        public CloudSearch.CloudDrive2 GetHost() => host;
        protected void SetHost(CloudSearch.CloudDrive2 a) => host = a;
        #endregion

        private string path;
        public string GetPath() => path; public void SetPath(string a) => path = a;
        public virtual Dictionary<string, Object> GetDetails() { return null; }

        #region Status And Operation
        public virtual CollaborationRole GetKind() => CollaborationRole.None;
        protected virtual void SetKind(CollaborationRole a) { }
        public virtual string GetDescription() => null;
        protected virtual void SetDescription(string a) { }
        public virtual List<ModuleBase> GetTags() { return null; }
        public virtual bool IsShared() => false;
        public virtual bool IsInUse() => false;
        #endregion
        #endregion Properties

        #region Methods

        #region Copy
        /// <summary>
        /// Copies id, parent, name, size and both timestamps from a. Host, path, kind and
        /// description are left unchanged. Folder's merge methods call this to update a node that
        /// is already in their lists, so the existing object stays in the list.
        /// </summary>
        public virtual void CopyFrom(StorageNode a)
        {
            Id = a.Id;
            this.parentFolder2 = a.GetParentFolder();
            this.SetName(a.GetName());
            Size = a.Size;
            this.SetModifiedAt(a.GetModifiedAt());
            this.SetCreatedAt(a.GetCreatedAt());
        }
        #endregion
        #region File Management
        /// <summary>
        /// Reads through GetHost(), so a host must have been set first or this call throws.
        /// </summary>
        internal virtual List<HashAlgorithm> GetPermissions() { return GetHost().GetSharedItems(); }
        public abstract Result Rename(string a);
        public abstract Result Delete();
        public abstract Result MoveTo(Folder a);
        public abstract Result CopyTo(Folder a);
        #endregion
        #region UI Related
        public abstract void Save();
        #endregion
        public abstract String GetDisplayName();
        #endregion Methods
    }
}
