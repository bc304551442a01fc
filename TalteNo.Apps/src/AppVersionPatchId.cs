/*
 * Identifies a patch by an ordered pair of version ids, where the target must be strictly higher
 * than the source. The constructor checks each id, then the pair, before setting IsValid. The
 * Modify methods go through the constructor, so they throw on a pair that breaks the rule.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public struct AppVersionPatchId : IValidatedStruct
    {
        public static string Validate(AppVersionId sourceVersionId, AppVersionId targetVersionId)
        {
            // Compares through the implicit int conversion: (3, 5) passes, while (5, 5) and (5, 3)
            // return the message.
            if (targetVersionId <= sourceVersionId)
            {
                return "Source version id cannot be equal or higher to target version id";
            }

            return null;
        }

        public AppVersionId SourceVersionId { get; }
        public AppVersionId TargetVersionId { get; }
        public bool IsValid { get; }

        public AppVersionPatchId(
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

        public AppVersionPatchId ModifySourceVersionId(AppVersionId newSourceVersionId)
        {
            return new AppVersionPatchId(
                newSourceVersionId,
                TargetVersionId);
        }

        /// <summary>
        /// Example: on (3, 5), passing 2 builds (3, 2), which fails validation and throws.
        /// </summary>
        public AppVersionPatchId ModifyTargetVersionId(AppVersionId newTargetVersionId)
        {
            return new AppVersionPatchId(
                SourceVersionId,
                newTargetVersionId);
        }

        public override string ToString()
        {
            // For (3, 5) this gives {"SourceVersionId" = 3, "TargetVersionId" = 5}.
            return "{" +
                $"\"{nameof(SourceVersionId)}\" = {SourceVersionId}, " +
                $"\"{nameof(TargetVersionId)}\" = {TargetVersionId}" +
                "}";
        }
    }
}
