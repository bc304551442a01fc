/*
 * Exception, derived from FunctionException, for a missing diff of an app remote. The message
 * names the remote's Secret together with the source and target version ids taken from the patch
 * id. The remote and the patch id are kept as properties.
 */
namespace TalteNo.Apps.Remote
{
    using System;
    using TalteNo.Core.CSharp;

    public class AppRemoteDiffNotFound : FunctionException
    {
        public AppRemote AppRemote { get; }
        public AppVersionPatchId VersionPatchId { get; }

        public AppRemoteDiffNotFound(AppRemote appRemote, AppVersionPatchId versionPatchId, Exception inner = null)
            : base($"App remote diff with secret {appRemote.Secret} for version patch from {versionPatchId.SourceVersionId} to {versionPatchId.TargetVersionId} not found.", inner)
        {
            AppRemote = appRemote;
            VersionPatchId = versionPatchId;
        }
    }
}
