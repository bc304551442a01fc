using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote package patch file info.
    /// </summary>
    public struct AppRemotePackagePatchFileInfo : IValidatedStruct
    {
        /// <summary>
        /// This is the only cross-field rule: the source version id may equal the target version
        /// id, but may not exceed it. Path and the empty flag are not checked here.
        /// </summary>
        public static string Validate(
            AppPath path,
            AppVersionId sourceVersionId,
            AppVersionId targetVersionId,
            bool isPatchEmpty)
        {
            // The comparison relies on AppVersionId's > operator. For example, source 3 with
            // target 5 passes, 5 with 5 passes, and 6 with 5 is rejected.
            if (sourceVersionId > targetVersionId)
            {
                return "Source version id cannot be higher than target version id.";
            }

            return null;
        }


        public AppPath Path { get; }

        /// <summary>
        /// App version id of the source version for the patch.
        /// </summary>
        public AppVersionId SourceVersionId { get; }

        /// <summary>
        /// App version id of the target version for the patch.
        /// </summary>
        public AppVersionId TargetVersionId { get; }

        /// <summary>
        /// True, if the patch is empty, false otherwise.
        /// </summary>
        public bool IsPatchEmpty { get; }

        /// <summary>
        /// isPatchEmpty is a plain bool, so it gets no Arg.IsValid check. The other three arguments
        /// must each be valid before the version order is checked.
        /// </summary>
        public AppRemotePackagePatchFileInfo(AppPath path, AppVersionId sourceVersionId, AppVersionId targetVersionId, bool isPatchEmpty)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(sourceVersionId, nameof(sourceVersionId));
            Arg.IsValid(targetVersionId, nameof(targetVersionId));

            string validationResult = Validate(path, sourceVersionId, targetVersionId, isPatchEmpty);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Path = path;
            SourceVersionId = sourceVersionId;
            TargetVersionId = targetVersionId;
            IsPatchEmpty = isPatchEmpty;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Path.
        /// </summary>
        public AppRemotePackagePatchFileInfo ModifyPath(AppPath newPath)
        {
            return new AppRemotePackagePatchFileInfo(
                path: newPath,
                sourceVersionId: SourceVersionId,
                targetVersionId: TargetVersionId,
                isPatchEmpty: IsPatchEmpty
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field SourceVersionId.
        /// </summary>
        public AppRemotePackagePatchFileInfo ModifySourceVersionId(AppVersionId newSourceVersionId)
        {
            // Changing one version id alone can break the source-not-above-target rule. If it
            // does, the constructor throws ValidationFailed.
            return new AppRemotePackagePatchFileInfo(
                path: Path,
                sourceVersionId: newSourceVersionId,
                targetVersionId: TargetVersionId,
                isPatchEmpty: IsPatchEmpty
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field TargetVersionId.
        /// </summary>
        public AppRemotePackagePatchFileInfo ModifyTargetVersionId(AppVersionId newTargetVersionId)
        {
            // Lowering the target below the current source throws ValidationFailed, so change the
            // ids in an order that keeps them valid.
            return new AppRemotePackagePatchFileInfo(
                path: Path,
                sourceVersionId: SourceVersionId,
                targetVersionId: newTargetVersionId,
                isPatchEmpty: IsPatchEmpty
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field IsPatchEmpty.
        /// </summary>
        public AppRemotePackagePatchFileInfo ModifyIsPatchEmpty(bool newIsPatchEmpty)
        {
            return new AppRemotePackagePatchFileInfo(
                path: Path,
                sourceVersionId: SourceVersionId,
                targetVersionId: TargetVersionId,
                isPatchEmpty: newIsPatchEmpty
            );
        }


        /// <summary>
        /// This is false only for default instances, which bypass the constructor.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Path)}\" = {Path}, \"{nameof(SourceVersionId)}\" = {SourceVersionId}, \"{nameof(TargetVersionId)}\" = {TargetVersionId}, \"{nameof(IsPatchEmpty)}\" = {IsPatchEmpty}" + "}";
        }
    }
}
