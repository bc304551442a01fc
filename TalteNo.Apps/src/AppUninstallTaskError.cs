/*
 * Uninstall task error kinds: fatal, cancelled, or no access to the app directory.
 */
namespace TalteNo.Apps
{
    public enum AppUninstallTaskError
    {
        Fatal,
        Cancelled,
        UnauthorizedAccessToAppDir,
    }
}
