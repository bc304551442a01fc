/*
 * Update task states, with the same names and order as the install and repair status enums.
 */
namespace TalteNo.Apps
{
    public enum AppUpdateTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished,
    }
}
