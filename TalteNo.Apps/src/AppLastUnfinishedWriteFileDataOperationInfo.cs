/*
 * Immutable record of a file write that did not finish: the app-relative file path, the version
 * the file belongs to, and a byte count. Unlike the task-state structs, all three parts are
 * non-nullable. Each part is checked with Arg.IsValid before Validate runs and before IsValid is
 * set. The Modify methods return new values built through the same constructor, so a copy is
 * checked exactly as the original was.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public struct AppLastUnfinishedWriteFileDataOperationInfo : IValidatedStruct
    {
        /// <summary>
        /// Accepts every combination, so input can be rejected only by the Arg.IsValid calls.
        /// </summary>
        public static string Validate(AppPath filePath, AppVersionId fileVersionId, BytesCount fileLastBytesCount)
        {
            return null;
        }

        public AppPath FilePath { get; }
        public AppVersionId FileVersionId { get; }
        public BytesCount FileLastBytesCount { get; }

        public bool IsValid { get; }

        public AppLastUnfinishedWriteFileDataOperationInfo(AppPath filePath, AppVersionId fileVersionId, BytesCount fileLastBytesCount)
        {
            // Resets every field, so IsValid remains false if any of the checks below throws.
            this = default(AppLastUnfinishedWriteFileDataOperationInfo);

            Arg.IsValid(filePath, nameof(filePath));
            Arg.IsValid(fileVersionId, nameof(fileVersionId));
            Arg.IsValid(fileLastBytesCount, nameof(fileLastBytesCount));

            {
                string validationError = Validate(filePath, fileVersionId, fileLastBytesCount);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            FilePath = filePath;
            FileVersionId = fileVersionId;
            FileLastBytesCount = fileLastBytesCount;
            // Set only after all three values are stored.
            IsValid = true;
        }

        public AppLastUnfinishedWriteFileDataOperationInfo ModifyFilePath(AppPath newFilePath)
        {
            return new AppLastUnfinishedWriteFileDataOperationInfo(newFilePath, FileVersionId, FileLastBytesCount);
        }

        public AppLastUnfinishedWriteFileDataOperationInfo ModifyFileVersionId(AppVersionId newFileVersionId)
        {
            return new AppLastUnfinishedWriteFileDataOperationInfo(FilePath, newFileVersionId, FileLastBytesCount);
        }

        /// <summary>
        /// Example: info.ModifyFileLastBytesCount(n) keeps FilePath and FileVersionId, replaces the
        /// count with n and checks the result again.
        /// </summary>
        public AppLastUnfinishedWriteFileDataOperationInfo ModifyFileLastBytesCount(BytesCount newFileLastBytesCount)
        {
            return new AppLastUnfinishedWriteFileDataOperationInfo(FilePath, FileVersionId, newFileLastBytesCount);
        }

        public override string ToString()
        {
            return "{"+$"\"FilePath\" = {FilePath}, \"FileVersionId\" = {FileVersionId}, \"FileLastBytesCount\" = {FileLastBytesCount}"+"}";
        }
    }
}
