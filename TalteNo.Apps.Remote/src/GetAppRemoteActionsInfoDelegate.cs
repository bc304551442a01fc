/*
 * Fetches action info for one app remote as an immutable array; the not-found handler is optional.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppRemoteActionInfo> GetAppRemoteActionsInfoDelegate(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
