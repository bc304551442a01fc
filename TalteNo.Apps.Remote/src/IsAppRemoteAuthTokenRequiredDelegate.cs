/*
 * Declares a delegate that answers, as a bool, whether a remote app needs an auth token. Callers
 * may omit the AppRemoteNotFound handler, which then defaults to null.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate bool IsAppRemoteAuthTokenRequiredDelegate(AppRemote appRemote, CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
