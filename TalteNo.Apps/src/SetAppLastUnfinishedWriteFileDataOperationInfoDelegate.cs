/*
 * Stores info on the last unfinished write file data operation, which may be null, with required
 * handlers for a missing or an inaccessible root directory.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object SetAppLastUnfinishedWriteFileDataOperationInfoDelegate(App app,
        AppLastUnfinishedWriteFileDataOperationInfo? value, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
