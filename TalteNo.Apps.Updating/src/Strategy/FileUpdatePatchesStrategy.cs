/*
 * Holds the patch-based update plan for one file as an immutable value: its path, the version the
 * patches start from, and a byte count. Construction checks all three arguments, then runs
 * Validate and throws ValidationFailed on any returned message before IsValid becomes true. Each
 * Modify method replaces one field by calling the constructor again, so a changed copy passes the
 * same checks and the original is left as it was.
 */
using JetBrains.Annotations;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public struct FileUpdatePatchesStrategy : IValidatedStruct
    {
        [NotNull]
        public AppPath Path { get; }
        
        [NotNull]
        public AppVersionId SourceVersionId { get; }
        
        public BytesCount BytesCount { get; }
        public bool IsValid { get; }
        
        [CanBeNull]
        public static string Validate(AppPath path, AppVersionId sourceVersionId, BytesCount bytesCount)
        {
            return null;
        }

        /// <summary>
        /// this() clears the auto-properties so each can be assigned here;
        /// default(FileUpdatePatchesStrategy) skips this body and keeps IsValid false and both
        /// references null.
        /// </summary>
        public FileUpdatePatchesStrategy(AppPath path, AppVersionId sourceVersionId, BytesCount bytesCount) : this()
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(sourceVersionId, nameof(sourceVersionId));
            Arg.IsValid(bytesCount, nameof(bytesCount));
            
            string validationError = Validate(path, sourceVersionId, bytesCount);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Path = path;
            SourceVersionId = sourceVersionId;
            BytesCount = bytesCount;
            IsValid = true;
        }
        
        public FileUpdatePatchesStrategy ModifyPath(AppPath newPath)
        {
            return new FileUpdatePatchesStrategy(newPath, SourceVersionId, BytesCount);
        }

        public FileUpdatePatchesStrategy ModifySourceVersionId(AppVersionId newSourceVersionId)
        {
            return new FileUpdatePatchesStrategy(Path, newSourceVersionId, BytesCount);
        }

        public FileUpdatePatchesStrategy ModifyBytesCount(BytesCount newBytesCount)
        {
            return new FileUpdatePatchesStrategy(Path, SourceVersionId, newBytesCount);
        }

        public override string ToString()
        {
            return "{" + $"\"Path\" = {Path}, \"SourceVersionId\" = {SourceVersionId}, \"BytesCount\" = {BytesCount}" + "}";
        }
    }
}
