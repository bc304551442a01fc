/*
 * Delegate for deleting whatever file or directory is at an app path, with an access handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object DeleteAppFileOrDirDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
