/*
 * Delegate for deleting an app file if it is present; only access denial has a handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object DeleteAppFileIfExistsDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
