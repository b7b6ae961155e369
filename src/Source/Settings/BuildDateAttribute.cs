using System;
using System.Globalization;
using System.Reflection;

namespace BuildInfo
{
    /// <summary>
    /// Stores the build date of the assembly
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
    internal sealed class BuildDateAttribute : Attribute
    {
        readonly DateTime lGenerationDate;

        // This is a positional argument
        public BuildDateAttribute(DateTime iGenerationDate)
        {
            this.lGenerationDate = iGenerationDate;
        }

        public BuildDateAttribute(string iGenerationDate)
        {

            this.lGenerationDate = DateTime.Parse(iGenerationDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
        
        /// <summary>
        /// Obtains the date stored in the current version
        /// </summary>
        public DateTime GetBuildDate()
        {
            return lGenerationDate;
        }
    }
}
