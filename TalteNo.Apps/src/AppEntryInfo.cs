using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents the meta information about app file or directory.
    /// Use this structure to prevent bugs caused by passing data in a wrong order.
    /// </summary>
    public struct AppEntryInfo : IValidatedStruct
    {
        /// <summary>
        /// Validates the data stored in the structure.
        /// </summary>
        public static string Validate(AppPath path, AppEntryType type, AppVersionId versionId)
        {
            return null;
        }

        /// <summary>
        /// Gets the path of an app file or directory.
        /// </summary>
        public AppPath Path { get; }

        /// <summary>
        /// Gets the type of an entry.
        /// </summary>
        public AppEntryType Type { get; }

        /// <summary>
        /// Gets the version identifier.
        /// </summary>
        public AppVersionId VersionId { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Creates a new instance of an AppEntryInfo structure.
        /// </summary>
        public AppEntryInfo(AppPath path, AppEntryType type, AppVersionId versionId)
        {
            // Resetting this first means every auto-property is assigned before the constructor
            // returns, as struct rules require.
            this = new AppEntryInfo();

            // Path and version id must both be valid themselves; the entry type is not checked
            // here.
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(versionId, nameof(versionId));

            var validationError = AppEntryInfo.Validate(path, type, versionId);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Path = path;
            Type = type;
            VersionId = versionId;

            // IsValid is set last, so it is true only when every check above has passed.
            IsValid = true;
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppEntryInfo ModifyPath(AppPath newPath)
        {
            // The Modify methods build a new instance through the constructor, so every change is
            // checked again and the original is never changed.
            return new AppEntryInfo(newPath, Type, VersionId);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppEntryInfo ModifyType(AppEntryType newType)
        {
            return new AppEntryInfo(Path, newType, VersionId);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppEntryInfo ModifyVersionId(AppVersionId newVersionId)
        {
            return new AppEntryInfo(Path, Type, newVersionId);
        }

        /// <summary>
        /// Gets the string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            // The doubled quotes and the outer braces produce output like {"Path" = a, "Type" =
            // File, "VersionId" = 1}.
            return "{" + $"\"Path\" = {Path}, \"Type\" = {Type}, \"VersionId\" = {VersionId}" + "}";
        }

    }
}
