using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Deletes an app directory; a missing directory is reported to its handler.
    /// </summary>
    public delegate object DeleteAppDirDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<NotExistingAppDir> onNotExistingAppDir);
}
