/*
 * Holds a user's id and a dictionary of named attributes that anyone can read but only subclasses
 * set.
 */
using System.Collections.Generic;

namespace Users
{
    public class User
    {
        private string _id;
        private Dictionary<string, object> _attributes;

        public string GetId()
        {
            return _id;
        }

        protected void SetId(string value)
        {
            _id = value;
        }

        /// <summary>
        /// Stored apart from _id: SetId does not change this property, and setting it does not
        /// change GetId.
        /// </summary>
        public string Id { get; protected set; }

        public Dictionary<string, object> GetAttributes()
        {
            return _attributes;
        }

        protected void SetAttributes(Dictionary<string, object> value)
        {
            _attributes = value;
        }
    }
}
