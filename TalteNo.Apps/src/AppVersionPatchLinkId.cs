/*
 * Names a link between two versions as an ordered source and target pair of version ids, valid
 * only when the target is strictly higher. Construction validates each id and then the pair before
 * marking IsValid. Each Modify method rebuilds through the constructor, so an invalid combination
 * throws instead of producing a value.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppVersionPatchLinkId : IValidatedStruct
    {
        public static string Validate(AppVersionId sourceVersionId, AppVersionId targetVersionId)
        {
            // Ids convert implicitly to int. With source 4, a target of 4 or lower returns the
            // message, and a target of 5 or more passes.
            if (targetVersionId <= sourceVersionId)
            {
                return "Source version id cannot be equal or higher to target version id";
            }

            return null;
        }

        public AppVersionId SourceVersionId { get; }
        public AppVersionId TargetVersionId { get; }
        public bool IsValid { get; }

        public AppVersionPatchLinkId(
            AppVersionId sourceVersionId,
            AppVersionId targetVersionId)

        {
            Arg.IsValid(sourceVersionId, nameof(sourceVersionId));
            Arg.IsValid(targetVersionId, nameof(targetVersionId));

            string e = Validate(sourceVersionId, targetVersionId);

            if (e != null)
            {
                throw new ValidationFailed(e);
            }

            SourceVersionId = sourceVersionId;
            TargetVersionId = targetVersionId;

            IsValid = true;
        }

        /// <summary>
        /// Example: on (4, 7), passing 7 gives (7, 7), which throws ValidationFailed.
        /// </summary>
        public AppVersionPatchLinkId ModifySourceVersionId(AppVersionId newSourceVersionId)
        {
            return new AppVersionPatchLinkId(
                newSourceVersionId,
                TargetVersionId);
        }

        public AppVersionPatchLinkId ModifyTargetVersionId(AppVersionId newTargetVersionId)
        {
            return new AppVersionPatchLinkId(
                SourceVersionId,
                newTargetVersionId);
        }

        public override string ToString()
        {
            return "{" +
                $"\"{nameof(SourceVersionId)}\" = {SourceVersionId}, " +
                $"\"{nameof(TargetVersionId)}\" = {TargetVersionId}" +
                "}";
        }
    }
}
