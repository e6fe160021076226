using System;
using System.Reflection;

namespace TestRig2
{
    /// <summary>
    /// Implements BuildDate
    /// </summary>
    public class BuildDate
    {
        private readonly Version version;
        private readonly DateTime buildDate;

        /// <summary>
        /// Create a build date from the <see cref="AssemblyName.Version"/>
        /// </summary>
        public BuildDate()
        {
            // With no assembly version, 0.0 is used and the date is the base date.
            version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version();
            // This follows the automatic version scheme: Build counts days since the base date and
            // Revision counts seconds since midnight divided by two. Example: Revision 21600 adds
            // 43200 s, which is 12:00.
            DateTime baseDateTime = new DateTime(2000, 1, 1);
            baseDateTime = baseDateTime.AddDays(version.Build);
            buildDate = baseDateTime.AddSeconds(version.Revision * 2);
        }

        /// <summary>
        /// As a string
        /// </summary>
        public string ToString
        {
            get => " Ver: " + version.ToString() + " Build Date: " + buildDate.ToString();
        }

        /// <summary>
        /// As a version number 0.0
        /// </summary>
        public string Version
        {
            get => version.Major.ToString() + "." + version.Minor.ToString();
        }

        /// <summary>
        /// Just the date and time
        /// </summary>
        public string DateTime
        {
            // Both properties format with the current culture.
            get => "Build: " + buildDate.ToString();
        }

        /// <summary>
        /// Just the date
        /// </summary>
        public string Date
        {
            // Slashes become dashes so the short date reads the same under cultures that use '/'.
            get => "Build: " + buildDate.Date.ToShortDateString().Replace('/', '-');
        }
    }
}
