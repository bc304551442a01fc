using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Creates the app root dir. The two flags decide whether another app's root dir or a non-empty
    /// dir is accepted instead of being reported.
    /// </summary>
    public delegate object CreateAppRootDirDelegate(App app, bool isOverwritingOtherAppRootDirAllowed, bool isAppNotEmptyRootDirAllowed, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir, HandleExceptionDelegate<FileIsConflictingWithAppRootDir> onFileIsConflictingWithAppRootDir, HandleExceptionDelegate<OtherAppRootDirIsConflictingWithAppRootDir> onOtherAppRootDirIsConflictingWithAppRootDir, HandleExceptionDelegate<AppRootDirIsNotEmpty> onAppRootDirIsNotEmpty);
}
