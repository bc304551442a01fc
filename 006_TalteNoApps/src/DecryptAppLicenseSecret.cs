namespace TalteNo.Apps
{
    /// <summary>
    /// Returns null when the license secret cannot be decrypted with the given key.
    /// </summary>
    public delegate AppLicenseSecret? DecryptAppLicenseSecretDelegate(AppEncryptedLicenseSecret encryptedLicenseSecret, AppLicenseKey licenseKey);
}
