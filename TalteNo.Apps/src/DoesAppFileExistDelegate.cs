/*
 * Returns a bool for whether an app file exists; the access handler is optional and defaults to
 * null.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate bool DoesAppFileExistDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
