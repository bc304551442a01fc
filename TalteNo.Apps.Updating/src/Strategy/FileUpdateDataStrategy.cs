/*
 * Holds one file's whole-data update plan, a path and a byte count, as an immutable value. The
 * constructor checks both arguments, runs Validate, throws ValidationFailed on any message it
 * returns, and only then sets IsValid. Each Modify method builds a fresh instance through that
 * same constructor, so every change is re-checked and the receiver stays unchanged.
 */
using JetBrains.Annotations;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Strategy
{
    public struct FileUpdateDataStrategy : IValidatedStruct
    {
        [NotNull]
        public AppPath Path { get; }
        
        public BytesCount BytesCount { get; }
        public bool IsValid { get; }
        
        [CanBeNull]
        public static string Validate(AppPath path, BytesCount bytesCount)
        {
            return null;
        }

        /// <summary>
        /// Chaining to this() zeroes every auto-property first; a default instance never runs this
        /// body, so it has IsValid false and a null Path.
        /// </summary>
        public FileUpdateDataStrategy(AppPath path, BytesCount bytesCount) : this()
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(bytesCount, nameof(bytesCount));
            
            string validationError = Validate(path, bytesCount);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Path = path;
            BytesCount = bytesCount;
            IsValid = true;
        }
        
        public FileUpdateDataStrategy ModifyPath(AppPath newPath)
        {
            return new FileUpdateDataStrategy(newPath, BytesCount);
        }

        public FileUpdateDataStrategy ModifyBytesCount(BytesCount newBytesCount)
        {
            return new FileUpdateDataStrategy(Path, newBytesCount);
        }

        public override string ToString()
        {
            return "{" + $"\"Path\" = {Path}, \"BytesCount\" = {BytesCount}" + "}";
        }
    }
}
