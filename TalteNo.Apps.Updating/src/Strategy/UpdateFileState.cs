using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Updating.Strategy
{
    /// <summary>
    /// Represents state of an update file.
    /// </summary>
    public struct UpdateFileState : IValidatedStruct
    {
        /// <summary>
        /// Validates the state of the update file.
        /// </summary>
        /// <returns><c>null</c> if the update file is valid; otherwise the error message.</returns>
        public static string Validate(
            AppPath path, AppVersionId versionId, BytesCount? size, Hash? hash)
        {
            // No cross-field rule is checked here, so the constructor accepts any combination that
            // passes the per-argument checks.
            return null;
        }

        /// <summary>
        /// Gets update file path.
        /// </summary>
        public AppPath Path { get; }

        /// <summary>
        /// Gets version id of an update file.
        /// </summary>
        public AppVersionId VersionId { get; }

        /// <summary>
        /// Gets update file size.
        /// </summary>
        /// <remarks>
        /// <c>null</c> if unknown.
        /// </remarks>
        public BytesCount? Size { get; }

        /// <summary>
        /// Gets update file hash.
        /// </summary>
        /// <remarks>
        /// <c>null</c> if unknown.
        /// </remarks>
        public Hash? Hash { get; }

        /// <summary>
        /// Gets a flag determining whether the <see cref="UpdateFileState"/> struct is valid.
        /// </summary>
        /// <remarks>
        /// The <see cref="UpdateFileState"/> struct is valid when it was constructed with its constructor, which checks it with the <see cref="Validate"/> method.
        /// </remarks>
        public bool IsValid { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateFileState"/> struct.
        /// </summary>
        /// <exception cref="ValidationFailed">Thrown when validation failed.</exception>
        public UpdateFileState(AppPath path, AppVersionId versionId, BytesCount? size, Hash? hash) : this()
        {
            // Each argument is checked on its own before Validate runs, so Validate can assume
            // every value passed in is already valid.
            Arg.IsValid(path, "path");
            Arg.IsValid(versionId, "versionId");
            // Size and Hash are nullable; null means the value is unknown, which the struct keeps
            // as a legal state.
            Arg.IsValid(size, "size");
            Arg.IsValid(hash, "hash");

            // Validate runs before any property is set, so a failed check leaves nothing
            // half-assigned.
            string validationError = Validate(path, versionId, size, hash);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Path = path;
            VersionId = versionId;
            Size = size;
            Hash = hash;

            // Set last, so IsValid is true only after every check passed; a
            // default(UpdateFileState) keeps it false.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new <see cref="UpdateFileState"/> with the <see cref="Path"/> property changed to the specified value.
        /// </summary>
        public UpdateFileState ModifyPath(AppPath newPath)
        {
            // Every Modify method goes through the constructor, so the new value is checked again
            // and ValidationFailed can be thrown here too.
            return new UpdateFileState(newPath, VersionId, Size, Hash);
        }

        /// <summary>
        /// Returns a new <see cref="UpdateFileState"/> with the <see cref="VersionId"/> property changed to the specified value.
        /// </summary>
        public UpdateFileState ModifyVersionId(AppVersionId newVersionId)
        {
            return new UpdateFileState(Path, newVersionId, Size, Hash);
        }

        /// <summary>
        /// Returns a new <see cref="UpdateFileState"/> with the <see cref="Size"/> property changed to the specified value.
        /// </summary>
        public UpdateFileState ModifySize(BytesCount? newSize)
        {
            return new UpdateFileState(Path, VersionId, newSize, Hash);
        }

        /// <summary>
        /// Returns a new <see cref="UpdateFileState"/> with the <see cref="Hash"/> property changed to the specified value.
        /// </summary>
        public UpdateFileState ModifyHash(Hash? newHash)
        {
            return new UpdateFileState(Path, VersionId, Size, newHash);
        }

        public override string ToString()
        {
            // Nullable Size or Hash render as empty text when null.
            return "{" + $"\"Path\" = {Path}, \"VersionId\" = {VersionId}, \"Size\" = {Size}, \"Hash\" = {Hash}" + "}";
        }
    }
}
