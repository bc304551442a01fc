/*
 * Maps an app password plus an app secret to an AppEncryptedPassword, with no error handlers.
 */
namespace TalteNo.Apps
{
    public delegate AppEncryptedPassword EncryptAppPasswordDelegate(AppPassword appPassword, AppSecret appSecret);
}
