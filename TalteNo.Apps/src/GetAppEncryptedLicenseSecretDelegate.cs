/*
 * Returns the app's encrypted license secret or null; the access handler is optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppEncryptedLicenseSecret? GetAppEncryptedLicenseSecretDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
