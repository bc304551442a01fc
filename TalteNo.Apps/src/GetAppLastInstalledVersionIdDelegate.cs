/*
 * Returns the last installed AppVersionId or null, with required handlers for a missing or an
 * inaccessible root directory.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppVersionId? GetAppLastInstalledVersionIdDelegate(App app,
        HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
