/*
 * Immutable record of an app's last install task: the version, the progress and the error, each of
 * which may be null. The constructor checks version and progress with Arg.IsValid and runs
 * Validate before it assigns anything and sets IsValid. Each Modify method replaces one part by
 * building a fresh value through that constructor.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppLastInstallTaskState : IValidatedStruct
    {
        /// <summary>
        /// Accepts every input, so whether construction succeeds depends on the Arg.IsValid calls
        /// in the constructor.
        /// </summary>
        public static string Validate(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppInstallTaskError? error)
        {
            return null;
        }

        public AppVersionId? VersionId { get; }
        public AppFilesOperationTaskProgress? Progress { get; }
        public AppInstallTaskError? Error { get; }

        public bool IsValid { get; }

        public AppLastInstallTaskState(AppVersionId? versionId, AppFilesOperationTaskProgress? progress, AppInstallTaskError? error)
        {
            this = default(AppLastInstallTaskState);

            // Only version and progress go through Arg.IsValid; the error is assigned without that
            // check.
            Arg.IsValid(versionId, nameof(versionId));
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
            // Reached only when no check threw; a default instance keeps IsValid false.
            IsValid = true;
        }

        public AppLastInstallTaskState ModifyVersionId(AppVersionId? newVersionId)
        {
            return new AppLastInstallTaskState(newVersionId, Progress, Error);
        }

        public AppLastInstallTaskState ModifyProgress(AppFilesOperationTaskProgress? newProgress)
        {
            return new AppLastInstallTaskState(VersionId, newProgress, Error);
        }

        /// <summary>
        /// Example: ModifyError(null) keeps VersionId and Progress and returns a value with no
        /// error.
        /// </summary>
        public AppLastInstallTaskState ModifyError(AppInstallTaskError? newError)
        {
            return new AppLastInstallTaskState(VersionId, Progress, newError);
        }

        public override string ToString()
        {
            return "{"+$"\"VersionId\" = {VersionId}, \"Progress\" = {Progress}, \"Error\" = {Error}"+"}";
        }
    }
}
