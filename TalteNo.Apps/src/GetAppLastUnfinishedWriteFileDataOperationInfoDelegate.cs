/*
 * Returns info on the last unfinished write file data operation, or null, with required handlers
 * for a missing or an inaccessible app root directory.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppLastUnfinishedWriteFileDataOperationInfo? GetAppLastUnfinishedWriteFileDataOperationInfoDelegate(App app, HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
