/*
 * Install task error kinds, covering fatal, cancelled, free space, directory access, license key,
 * auth key and password failures.
 */
namespace TalteNo.Apps
{
    public enum AppInstallTaskError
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
