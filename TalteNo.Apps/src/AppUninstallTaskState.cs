/*
 * Mutable record of an uninstall task: id, finished flag and optional error.
 */
namespace TalteNo.Apps
{
    public class AppUninstallTaskState
    {
        public int Id;
        public bool HasFinished;
        public AppUninstallTaskError? Error;
    }
}
