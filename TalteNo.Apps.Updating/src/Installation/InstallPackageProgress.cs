/*
 * Immutable progress value holding the bytes the package has processed since the current file
 * began. InstallPackage builds one on each progress callback.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Installation
{
    public struct InstallPackageProgress : IValidatedStruct
    {
        /// <summary>
        /// Returns a failure reason, or null when the value is acceptable. The constructor throws
        /// ValidationFailed on a non-null reason.
        /// </summary>
        public static string Validate(BytesCount currentFileProcessedBytesCount)
        {
            return null;
        }

        public BytesCount CurrentFileProcessedBytesCount { get; }

        public bool IsValid { get; }

        public InstallPackageProgress(BytesCount currentFileProcessedBytesCount)
        {
            Arg.IsValid(currentFileProcessedBytesCount, nameof(currentFileProcessedBytesCount));
            string validationFailedReason = Validate(currentFileProcessedBytesCount);
            if (validationFailedReason != null)
            {
                throw new ValidationFailed(validationFailedReason);
            }

            CurrentFileProcessedBytesCount = currentFileProcessedBytesCount;

            // IsValid is set last, so it is true only for instances built through this
            // constructor. default(InstallPackageProgress) has it false.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new value through the constructor, so the same checks run again and this value
        /// is left unchanged.
        /// </summary>
        public InstallPackageProgress ModifyCurrentFileProcessedBytesCount(BytesCount newCurrentFileProcessedBytesCount)
        {
            return new InstallPackageProgress(newCurrentFileProcessedBytesCount);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(CurrentFileProcessedBytesCount)}\" = {CurrentFileProcessedBytesCount}" + "}";
        }
    }
}
