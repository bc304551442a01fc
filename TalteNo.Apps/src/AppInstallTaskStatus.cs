/*
 * Install task states in order; the default value 0 is Initializing, and Finished is 3.
 */
namespace TalteNo.Apps
{
    public enum AppInstallTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished,
    }
}
