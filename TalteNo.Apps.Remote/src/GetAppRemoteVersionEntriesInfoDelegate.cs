/*
 * Declares a delegate that returns an info record for each entry of a remote app version. It takes
 * a cancellation token, and callers must pass an AppRemoteVersionNotFound handler.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppRemoteVersionEntryInfo> GetAppRemoteVersionEntriesInfoDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound);
}
