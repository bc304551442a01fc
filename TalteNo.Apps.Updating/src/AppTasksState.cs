/*
 * Groups the per-kind lists of app task states with a shared integer counter. Each list is created
 * once and cannot be replaced, but its contents can change.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public class AppTasksState
    {
        public readonly System.Collections.Generic.List<AppInstallTaskState> AppInstallTasks =
            new System.Collections.Generic.List<AppInstallTaskState>();

        public readonly System.Collections.Generic.List<AppUpdateTaskState> AppUpdateTasks =
            new System.Collections.Generic.List<AppUpdateTaskState>();

        public readonly System.Collections.Generic.List<AppRepairTaskState> AppRepairTasks =
            new System.Collections.Generic.List<AppRepairTaskState>();

        public readonly System.Collections.Generic.List<AppMoveTaskState> AppMoveTasks =
            new System.Collections.Generic.List<AppMoveTaskState>();

        public readonly System.Collections.Generic.List<AppUninstallTaskState> AppUninstallTasks =
            new System.Collections.Generic.List<AppUninstallTaskState>();

        /// <summary>
        /// Defaults to zero; nothing in this class reads or changes it.
        /// </summary>
        public int LastAppTaskId;
    }
}
