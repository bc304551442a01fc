/*
 * Signature of the latest-version lookup, whose optional handler decides what result
 * AppRemoteNotFound yields.
 */
using TalteNo.Core.CSharp;
using System.Threading;

namespace TalteNo.Apps.Remote
{
    public delegate AppVersionId GetAppRemoteLatestVersionIdDelegate(
        AppRemote appRemote,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
