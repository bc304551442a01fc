/*
 * Returns the last files operation task state or null; both root directory handlers are required,
 * unlike in GetAppInstalledVersionIdDelegate.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppLastFilesOperationTaskState? GetAppLastFilesOperationTaskStateDelegate(App app, HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
