namespace TalteNo.Core
{
    /// <summary>
    /// The operating system and bitness that an app is installed for.
    /// </summary>
    public enum PlatformType
    {
        Linux32,
        Linux64,
        Osx64,
        Win32,
        Win64
    }
}
