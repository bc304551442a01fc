/*
 * Describes a package file whose content is plain data: its AppPath and the AppVersionId it
 * belongs to. It is an immutable validated struct. The constructor checks both values with
 * Arg.IsValid, then Validate, then stores them and sets IsValid.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePackageDataFileInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so any valid path and version pair is accepted.
        /// </summary>
        public static string Validate(AppPath path, AppVersionId versionId)
        {
            return null;
        }

        public AppRemotePackageDataFileInfo(AppPath path, AppVersionId versionId)
            : this()
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(versionId, nameof(versionId));

            string errorMessage = Validate(path, versionId);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Path = path;
            VersionId = versionId;

            IsValid = true;
        }

        public AppPath Path { get; }
        public AppVersionId VersionId { get; }

        public bool IsValid { get; }

        /// <summary>
        /// Builds a new instance with the new path and the current version, so the receiver is left
        /// unchanged.
        /// </summary>
        public AppRemotePackageDataFileInfo ModifyPath(AppPath newPath)
        {
            return new AppRemotePackageDataFileInfo(newPath, VersionId);
        }

        public AppRemotePackageDataFileInfo ModifyVersionId(AppVersionId newVersionId)
        {
            return new AppRemotePackageDataFileInfo(Path, newVersionId);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Path)}\" = {Path}, \"{nameof(VersionId)}\" = {VersionId}" + "}";
        }
    }
}
