/*
 * Move task error kinds: fatal, cancelled, free space, or no access to the old or new directory.
 */
namespace TalteNo.Apps
{
    public enum AppMoveTaskError
    {
        Fatal,
        Cancelled,
        OutOfAppDirFreeSpace,
        UnauthorizedAccessToAppDir,
        UnauthorizedAccessToAppNewDir
    }
}
