/*
 * Exception, derived from FunctionException, for an app remote whose content for a given version
 * was not found. The message includes the remote's Secret and the version id, and both constructor
 * inputs stay available as properties.
 */
namespace TalteNo.Apps.Remote
{
    using System;
    using TalteNo.Core.CSharp;

    public class AppRemoteContentNotFound : FunctionException
    {
        public AppRemote AppRemote { get; }
        public AppVersionId VersionId { get; }

        public AppRemoteContentNotFound(AppRemote appRemote, AppVersionId versionId, Exception inner = null)
            : base($"App remote content with secret {appRemote.Secret} for version {versionId} not found.", inner)
        {
            AppRemote = appRemote;
            VersionId = versionId;
        }
    }
}
