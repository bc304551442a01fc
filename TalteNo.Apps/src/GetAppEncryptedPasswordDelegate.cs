/*
 * Returns the app's encrypted password or null; the access handler is optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppEncryptedPassword? GetAppEncryptedPasswordDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
