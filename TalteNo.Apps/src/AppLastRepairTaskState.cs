/*
 * Immutable record of an app's last repair task: the version, the progress and the repair error,
 * each of which may be null. The constructor passes version and progress to Arg.IsValid, then runs
 * Validate, and only then stores the values and sets IsValid. The Modify methods copy the other
 * two parts into a new value through the same constructor.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLastRepairTaskState : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so it never causes the constructor to throw.
        /// </summary>
        public static string Validate(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppRepairTaskError? error)
        {
            return null;
        }

        public AppVersionId? VersionId { get; }
        public AppFilesOperationTaskProgress? Progress { get; }
        public AppRepairTaskError? Error { get; }

        public bool IsValid { get; }

        public AppLastRepairTaskState(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppRepairTaskError? error)
        {
            // Clears all fields first, so a throw from the checks below never leaves a half-set
            // value marked valid.
            this = default(AppLastRepairTaskState);

            Arg.IsValid(versionId, nameof(versionId));
            // The repair error is not passed to Arg.IsValid; only these two parts are checked.
            Arg.IsValid(progress, nameof(progress));

            {
                string validationError = Validate(versionId, progress, error);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            VersionId = versionId;
            Progress = progress;
            Error = error;
            IsValid = true;
        }

        /// <summary>
        /// Example: ModifyVersionId(v) returns a value with version v and the same progress and
        /// error.
        /// </summary>
        public AppLastRepairTaskState ModifyVersionId(AppVersionId? newVersionId)
        {
            return new AppLastRepairTaskState(newVersionId, Progress, Error);
        }

        public AppLastRepairTaskState ModifyProgress(AppFilesOperationTaskProgress? newProgress)
        {
            return new AppLastRepairTaskState(VersionId, newProgress, Error);
        }

        public AppLastRepairTaskState ModifyError(AppRepairTaskError? newError)
        {
            return new AppLastRepairTaskState(VersionId, Progress, newError);
        }

        public override string ToString()
        {
            return "{"+$"\"VersionId\" = {VersionId}, \"Progress\" = {Progress}, \"Error\" = {Error}"+"}";
        }
    }
}
