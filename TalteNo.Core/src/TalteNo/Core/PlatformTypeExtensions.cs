namespace TalteNo.Core
{
    /// <summary>
    /// Describes PlatformType extensions
    /// </summary>
    public static class PlatformTypeExtensions
    {
        /// <summary>
        /// Informs if platform type is posix.
        /// </summary>
        /// <param name="this">Platform.</param>
        /// <returns>Returns if platform type is posix</returns>
        public static bool IsPosix(this PlatformType @this)
        {
            // Only Linux64, Linux32 and Osx64 count as POSIX; every other PlatformType member
            // returns false.
            return @this == PlatformType.Linux64 || @this == PlatformType.Linux32 || @this == PlatformType.Osx64;
        }
    }
}
