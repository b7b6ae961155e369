/*
 * Defines a class-only attribute that stores one string note, with missing-XML-comment warnings
 * suppressed around it.
 */
#pragma warning disable 1591

namespace App.Metadata
{
    using System;
    using System.Web;
    using Microsoft.Win32;
    
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NoteAttribute : System.Attribute
    {
        private string value;
        public NoteAttribute(string value) => this.value = value;
        /// <summary>
        /// Returns the constructor's string unchanged, so a null argument gives null.
        /// </summary>
        public override string ToString() => value;
    }
}

#pragma warning restore 1591
