/*
 * Stores a last files operation task state, which may be null, with required handlers for a
 * missing or an inaccessible root directory.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object SetAppLastFilesOperationTaskStateDelegate(App app,
        AppLastFilesOperationTaskState? value,
        HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
