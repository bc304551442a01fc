/*
 * Same call shape as the data-file check, but asks about a patch file at the path within the diff.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// License secret and password are nullable, and no handler has a default, so callers always
    /// supply all four, null or not.
    /// </summary>
    public delegate bool DoesAppRemoteDiffContainsPatchFileDelegate(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
