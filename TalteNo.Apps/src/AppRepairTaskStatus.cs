/*
 * Repair task states, with the same names and order as AppInstallTaskStatus; Initializing is the
 * default 0.
 */
namespace TalteNo.Apps
{
    public enum AppRepairTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished,
    }
}
