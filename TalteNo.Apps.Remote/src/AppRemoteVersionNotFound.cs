/*
 * Exception for a version id missing under an app secret. It stores both values and names them in
 * its message.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class AppRemoteVersionNotFound : FunctionException
    {
        public AppSecret Secret { get; }
        public AppVersionId VersionId { get; }

        public AppRemoteVersionNotFound(AppSecret secret, AppVersionId versionId, System.Exception inner = null)
             : base($"App remote with secret {secret} version with id {versionId} not found.", inner)
        {
            Secret = secret;
            VersionId = versionId;
        }
    }
}
