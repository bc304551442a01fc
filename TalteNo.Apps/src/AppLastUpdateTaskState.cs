/*
 * Immutable record of an app's last update task: the version, the progress and the update error,
 * each of which may be null. Construction runs Arg.IsValid on version and progress, then Validate.
 * IsValid is set only after the values are stored. Each Modify method swaps one part and rebuilds
 * the value through the constructor, so a changed copy is checked again.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLastUpdateTaskState : IValidatedStruct
    {
        /// <summary>
        /// Accepts any combination of values, so it never causes the constructor to throw.
        /// </summary>
        public static string Validate(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppUpdateTaskError? error)
        {
            return null;
        }

        public AppVersionId? VersionId { get; }
        public AppFilesOperationTaskProgress? Progress { get; }
        public AppUpdateTaskError? Error { get; }

        public bool IsValid { get; }

        public AppLastUpdateTaskState(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppUpdateTaskError? error)
        {
            // Zeroes all fields first, so IsValid stays false unless the constructor finishes.
            this = default(AppLastUpdateTaskState);

            Arg.IsValid(versionId, nameof(versionId));
            // The update error is not given to Arg.IsValid; only these two values are checked.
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

        public AppLastUpdateTaskState ModifyVersionId(AppVersionId? newVersionId)
        {
            return new AppLastUpdateTaskState(newVersionId, Progress, Error);
        }

        public AppLastUpdateTaskState ModifyProgress(AppFilesOperationTaskProgress? newProgress)
        {
            return new AppLastUpdateTaskState(VersionId, newProgress, Error);
        }

        /// <summary>
        /// Example: ModifyError(e) returns a new value with error e and the same version and
        /// progress.
        /// </summary>
        public AppLastUpdateTaskState ModifyError(AppUpdateTaskError? newError)
        {
            return new AppLastUpdateTaskState(VersionId, Progress, newError);
        }

        public override string ToString()
        {
            return "{"+$"\"VersionId\" = {VersionId}, \"Progress\" = {Progress}, \"Error\" = {Error}"+"}";
        }
    }
}
