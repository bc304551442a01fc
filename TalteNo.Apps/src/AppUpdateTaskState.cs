/*
 * Mutable record of an update task's status, progress and error, plus the source used to cancel
 * it.
 */
using System.Threading;

namespace TalteNo.Apps
{
    public class AppUpdateTaskState
    {
        public int Id;
        public AppUpdateTaskStatus Status;
        public AppFilesOperationTaskProgress? Progress;
        public AppUpdateTaskError? Error;

        public CancellationTokenSource CancellationTokenSource;
    }
}
