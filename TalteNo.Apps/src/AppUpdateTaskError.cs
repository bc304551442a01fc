/*
 * Update task error kinds, matching AppInstallTaskError member for member, so their numeric values
 * line up.
 */
namespace TalteNo.Apps
{
    public enum AppUpdateTaskError
    {
        Fatal,
        Cancelled,
        OutOfAppDirFreeSpace,
        UnauthorizedAccessToAppDir,
        RequiredAppLicenseKey,
        InvalidAppLicenseKey,
        BlockedAppLicenseKey,
        InvalidAppAuthKey,
        ExpiredAppAuthKey,
        InvalidAppPassword
    }
}
