/*
 * Holds a document's id, name, user, size and date, plus a hidden flag that subclasses set.
 */
using System;

namespace Documents2
{
    public class DocumentInfo
    {
        private bool _isHidden;

        public string Id { get; protected set; }
        public string Name { get; protected set; }
        public string User { get; protected set; }
        public long Size { get; protected set; }
        public DateTime Date { get; protected set; }

        /// <summary>
        /// Returns false until a subclass calls SetIsHidden.
        /// </summary>
        public bool GetIsHidden()
        {
            return _isHidden;
        }

        protected void SetIsHidden(bool value)
        {
            _isHidden = value;
        }
    }
}
