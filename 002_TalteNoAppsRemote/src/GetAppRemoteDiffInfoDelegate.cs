using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Returns the package info for the diff of a version patch link; each listed failure goes to
    /// its own handler.
    /// </summary>
    public delegate AppRemotePackageInfo GetAppRemoteDiffInfoDelegate(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, AppLicenseSecret? licenseSecret, AppPassword? password, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
