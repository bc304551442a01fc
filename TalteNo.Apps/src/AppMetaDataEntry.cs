/*
 * Immutable pair of an app-relative path and the version id recorded for it, used as the element
 * type of AppMetaData.Entries. Both values are checked with Arg.IsValid, then Validate runs, and
 * IsValid is set only after both are stored.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppMetaDataEntry : IValidatedStruct
    {
        /// <summary>
        /// Accepts any path and version pair, so only the Arg.IsValid calls can reject input.
        /// </summary>
        public static string Validate(AppPath path, AppVersionId versionId)
        {
            return null;
        }

        public AppPath Path { get; }
        public AppVersionId VersionId { get; }

        public bool IsValid { get; }

        public AppMetaDataEntry(AppPath path, AppVersionId versionId)
        {
            // Zeroes the fields so a failed check leaves no value marked valid.
            this = default(AppMetaDataEntry);

            Arg.IsValid(path, nameof(path));
            Arg.IsValid(versionId, nameof(versionId));

            {
                string validationError = Validate(path, versionId);
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Path = path;
            VersionId = versionId;
            IsValid = true;
        }

        /// <summary>
        /// Example: entry.ModifyPath(p) returns a new entry for path p with the same version id,
        /// checked again.
        /// </summary>
        public AppMetaDataEntry ModifyPath(AppPath newPath)
        {
            return new AppMetaDataEntry(newPath, VersionId);
        }

        public AppMetaDataEntry ModifyVersionId(AppVersionId newVersionId)
        {
            return new AppMetaDataEntry(Path, newVersionId);
        }

        public override string ToString()
        {
            // Output looks like {"Path" = a/b, "VersionId" = ...}, using each part's own ToString.
            return "{"+$"\"Path\" = {Path}, \"VersionId\" = {VersionId}"+"}";
        }
    }
}
