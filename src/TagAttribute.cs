/*
 * Attribute allowed on classes only. It holds one string, given to its constructor and returned
 * unchanged by ToString.
 */
#pragma warning disable 1591

namespace App.Labels
{
    using System;
    using System.Web;
    using System.Xml.XPath;
    
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TagAttribute : System.Attribute
    {
        private string value;
        public TagAttribute(string value) => this.value = value;
        public override string ToString() => value;
    }
}

#pragma warning restore 1591
