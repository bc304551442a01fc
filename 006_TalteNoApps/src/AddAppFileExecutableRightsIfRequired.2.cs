using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Grants executable rights to one app file when needed; a missing file goes to the
    /// not-existing handler.
    /// </summary>
    public delegate object AddAppFileExecutableRightsIfRequiredDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile);
}
