/*
 * Holds a type and a name that anyone can read but only this class or a subclass can set; both
 * start null.
 */
using System;

namespace ItemMetadata
{
    public class ItemDescriptor
    {
        private string _type;
        public string Type
        {
            get { return _type; }
            protected set { _type = value; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }
    }
}
