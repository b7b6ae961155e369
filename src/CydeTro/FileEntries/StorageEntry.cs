/*
 * Base for stored file system objects: subclasses set name, size and timestamps through protected
 * setters and supply the display path, while callers read them through public getters.
 */
using System;

namespace FileEntries
{
    /// <summary>
    /// Abstract base that represents a stored file system object.
    /// </summary>
    public abstract class StorageEntry
    {
        #region Properties

        private DateTime modifiedAt;

        private DateTime createdAt;

        /// <summary>
        /// Each subclass decides how its path is shown.
        /// </summary>
        public abstract string GetDisplayPath();

        public string Name { get; protected set; }

        public long Size { get; protected set; }

        public DateTime GetModifiedAt()
        {
            return modifiedAt;
        }

        protected void SetModifiedAt(DateTime value)
        {
            modifiedAt = value;
        }

        public DateTime GetCreatedAt()
        {
            return createdAt;
        }

        protected void SetCreatedAt(DateTime value)
        {
            createdAt = value;
        }

        #endregion
    }
}
