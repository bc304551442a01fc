/*
 * Stores the installed AppVersionId, which may be null; both root directory handlers are optional
 * and default to null.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object SetAppInstalledVersionIdDelegate(App app, AppVersionId? value, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null);
}
