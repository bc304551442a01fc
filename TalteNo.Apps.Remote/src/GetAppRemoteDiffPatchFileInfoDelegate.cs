/*
 * Declares a lookup of one patch file's info within a version patch link's diff, keyed by path.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Returns the patch-file info type rather than the data-file type, may return null, and is the
    /// only per-path lookup here whose handlers all default to null.
    /// </summary>
    public delegate AppRemotePackagePatchFileInfo? GetAppRemoteDiffPatchFileInfoDelegate(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound = null, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
