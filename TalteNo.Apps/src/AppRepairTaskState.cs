/*
 * Mutable record of one repair task: its id and status, optional progress and error, and the token
 * source used to cancel it.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppRepairTaskState
    {
        public int Id;

        public AppRepairTaskStatus Status;

        public AppFilesOperationTaskProgress? Progress;
        public AppRepairTaskError? Error;

        public System.Threading.CancellationTokenSource CancellationTokenSource;
    }
}
