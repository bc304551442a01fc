/*
 * Declares a delegate that returns package info for a diff, chosen by a version patch link id and
 * filtered to the given data and patch files. The license secret and password are nullable. It
 * takes a cancellation token, and callers must pass four handlers: patch link not found, invalid
 * password, invalid auth key and expired auth key.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageInfo GetFilteredNewAppRemoteDiffInfoDelegate(
        AppRemote appRemote,
        AppVersionPatchLinkId versionPatchLinkId,
        AppLicenseSecret? licenseSecret,
        AppPassword? password,
        ImmutableArray<AppPath> dataFiles,
        ImmutableArray<AppPath> patchFiles,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
