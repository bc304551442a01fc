/*
 * Delegate for moving an app to a new root directory path; it returns object. Its required
 * handlers cover a non-empty target, access denial at the old or the new root, a file that
 * conflicts with the new root, and too little free space there.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object MoveAppDelegate(App app, Core.IO.Path appNewRootDirPath,
        HandleExceptionDelegate<AppNewRootDirIsNotEmpty> onAppNewRootDirIsNotEmpty,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
        HandleExceptionDelegate<UnauthorizedAccessToAppNewRootDir> onUnauthorizedAccessToAppNewRootDir,
        HandleExceptionDelegate<FileIsConflictingWithAppNewRootDir> onFileIsConflictingWithAppNewRootDir,
        HandleExceptionDelegate<OutOfAppNewRootDirFreeSpace> onOutOfAppNewRootDirFreeSpace);
}
