/*
 * Declares a lookup of one data file's package info within the diff of a version patch link, keyed
 * by path.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Mirrors the content data-file lookup but keys on a patch link id instead of a version id; it
    /// returns a nullable result and has no default handlers.
    /// </summary>
    public delegate AppRemotePackageDataFileInfo? GetAppRemoteDiffDataFileInfoDelegate(AppRemote appRemote, AppVersionPatchLinkId versionPatchLinkId, AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
