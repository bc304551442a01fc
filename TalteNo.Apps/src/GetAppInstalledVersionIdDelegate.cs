/*
 * Returns the installed AppVersionId or null; both handlers, for a missing root directory and for
 * root directory access denial, are optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppVersionId? GetAppInstalledVersionIdDelegate(App app,
        HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null,
        HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null);
}
