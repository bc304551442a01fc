/*
 * Declares a delegate that lists the directory paths of a remote app version. It takes a
 * cancellation token and a required handler typed on AppRemoteVersionNotFound.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppPath> GetAppRemoteVersionDirPathsDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound);
}
