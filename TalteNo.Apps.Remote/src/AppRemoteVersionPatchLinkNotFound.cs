/*
 * Exception for a patch link missing under an app secret. It stores the secret and the link id,
 * and its message spells out the link's source and target version ids.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class AppRemoteVersionPatchLinkNotFound : FunctionException
    {
        public AppSecret Secret { get; }
        public AppVersionPatchLinkId VersionPatchLinkId { get; }

        public AppRemoteVersionPatchLinkNotFound(AppSecret secret, AppVersionPatchLinkId versionPatchLinkId, System.Exception inner = null)
             : base($"App remote with secret {secret} version patch link from {versionPatchLinkId.SourceVersionId} to {versionPatchLinkId.TargetVersionId} not found.", inner)
        {
            Secret = secret;
            VersionPatchLinkId = versionPatchLinkId;
        }
    }
}
