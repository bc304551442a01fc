/*
 * Declares a delegate that answers, as a bool, whether a remote app needs a license secret.
 * Callers may omit the AppRemoteNotFound handler, which then defaults to null.
 */
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate bool IsAppRemoteLicenseSecretRequiredDelegate(AppRemote appRemote, CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
