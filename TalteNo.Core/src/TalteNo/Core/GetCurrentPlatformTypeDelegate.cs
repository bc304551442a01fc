namespace TalteNo.Core
{
    /// <summary>
    /// Returns the platform that the program runs on.
    /// </summary>
    public delegate PlatformType GetCurrentPlatformTypeDelegate();
}
