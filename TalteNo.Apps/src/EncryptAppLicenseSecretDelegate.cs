/*
 * Maps a license secret plus a license key to an AppEncryptedLicenseSecret, with no error
 * handlers.
 */
namespace TalteNo.Apps
{
    public delegate AppEncryptedLicenseSecret EncryptAppLicenseSecretDelegate(AppLicenseSecret licenseSecret, AppLicenseKey licenseKey);
}
