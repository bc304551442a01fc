/*
 * Declares a delegate that returns start info for a remote app version, or null. Callers may omit
 * the AppRemoteVersionNotFound handler, which then defaults to null.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppStartInfo? GetAppRemoteStartInfoDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
