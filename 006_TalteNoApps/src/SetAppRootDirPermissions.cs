using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Sets permissions on the app root dir; denied access goes to the handler.
    /// </summary>
    public delegate object SetAppRootDirPermissionsDelegate(App app, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
