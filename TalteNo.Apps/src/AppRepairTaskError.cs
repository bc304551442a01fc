/*
 * Repair task error kinds, with the same members in the same order as AppInstallTaskError, so
 * numeric values match one to one.
 */
namespace TalteNo.Apps
{
    public enum AppRepairTaskError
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
