/*
 * Mutable record of one install task: its id and status, optional progress and error, and the
 * token source used to cancel it.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppInstallTaskState
    {
        public int Id;

        public AppInstallTaskStatus Status;

        public AppFilesOperationTaskProgress? Progress;
        public AppInstallTaskError? Error;

        public System.Threading.CancellationTokenSource CancellationTokenSource;
    }
}
