/*
 * Names the two events, update and uninstall, that trigger a remote action.
 */
namespace TalteNo.Apps.Remote
{
    public enum AppRemoteActionTriggerType
    {
        AppUpdated,
        AppUninstall
    }
}
