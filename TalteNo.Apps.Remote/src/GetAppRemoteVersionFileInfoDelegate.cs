/*
 * Declares a delegate that returns file info for one path in a remote app version, or null.
 * Callers may omit the AppRemoteVersionNotFound handler, which then defaults to null.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemoteVersionFileInfo? GetAppRemoteVersionFileInfoDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        AppPath path,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
