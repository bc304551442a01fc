/*
 * Declares a fetch of package info for the whole diff of a version patch link.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Each handler defaults to null; the first covers a missing patch link, where the content
    /// variant covers a missing version.
    /// </summary>
    public delegate AppRemotePackageInfo GetAppRemoteDiffInfoDelegate(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, AppLicenseSecret? licenseSecret, AppPassword? password, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound = null, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
