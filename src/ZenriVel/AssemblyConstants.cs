using System;

namespace ZenriVel
{
    /// <summary>
    /// Assembly constants used throughout the project.
    /// Primary purpose is for upgrading version numbers on publish
    /// </summary>
    internal static class AssemblyConstants
    {
        #region Static Fields

        public const string FirstPublicationYear = "2021";

        public const string CurrentPublicationYear = "2024";

        /// <summary>
        /// Installed version number, increased with each release
        /// </summary>
        public const int InstalledVersion = 60;

        /// <summary>
        /// Version number
        /// </summary>
        public const string Version = "6.3.0.8";

        /// <summary>
        /// The beta dates below matter only while IsBeta is true.
        /// </summary>
        public const bool IsBeta = false;
        public static readonly DateTime BetaStartDate = new DateTime(2022, 9, 1);
        public static readonly DateTime BetaEndDate = new DateTime(2022, 9, 30);

        #endregion
    }
}
