/*
 * Declares a fetch of an app remote's info; the IsAppRemote checks read its IsAuthTokenRequired,
 * IsLicenseSecretRequired and IsPasswordRequired flags.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemoteInfo GetAppRemoteInfoDelegate(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null);
}
