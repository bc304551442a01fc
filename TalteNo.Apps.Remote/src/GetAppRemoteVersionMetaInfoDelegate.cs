/*
 * Declares a delegate that returns non-nullable meta info for a remote app version. It takes a
 * cancellation token and a required AppRemoteVersionNotFound handler.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemoteVersionMetaInfo GetAppRemoteVersionMetaInfoDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound);
}
