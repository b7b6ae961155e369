/*
 * Represents a named folder whose item list only subclasses assign.
 */
using System.Collections.Generic;
using ItemMetadata;

namespace Folders2
{
    public class Folder
    {
        private List<ItemDescriptor> _items;

        public string Name { get; protected set; }

        /// <summary>
        /// Returns the stored list itself, and null until SetItems runs.
        /// </summary>
        public List<ItemDescriptor> GetItems()
        {
            return _items;
        }

        protected void SetItems(List<ItemDescriptor> value)
        {
            _items = value;
        }
    }
}
