namespace TalteNo.Apps
{
    /// <summary>
    /// Returns null when the password cannot be decrypted with the given secret.
    /// </summary>
    public delegate AppPassword? DecryptAppEncryptedPasswordDelegate(AppEncryptedPassword appEncryptedPassword, AppSecret appSecret);
}
