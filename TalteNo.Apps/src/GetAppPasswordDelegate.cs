/*
 * Returns the app password, using the given app secret, or null; the access handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppPassword? GetAppPasswordDelegate(App app, AppSecret appSecret, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
