/*
 * Declares a lookup for one app remote that yields a nullable AppVersionId, with an optional
 * not-found handler.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppVersionId? GetAppRemoteLowestVersionWithDiffIdDelegate(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
