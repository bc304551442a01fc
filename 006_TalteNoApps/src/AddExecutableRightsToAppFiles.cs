using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Grants executable rights across the app's files; only unauthorized access is reported.
    /// </summary>
    public delegate object AddExecutableRightsToAppFilesDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
