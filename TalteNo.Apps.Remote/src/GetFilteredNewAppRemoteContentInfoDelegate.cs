/*
 * Declares a delegate that returns package info for a remote app version's content, filtered to
 * the given data files. The license secret and password are nullable. It takes a cancellation
 * token, and callers must pass four handlers: version not found, invalid password, invalid auth
 * key and expired auth key.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageInfo GetFilteredNewAppRemoteContentInfoDelegate(
        AppRemote appRemote,
        AppVersionId versionId,
        AppLicenseSecret? licenseSecret,
        AppPassword? password,
        ImmutableArray<AppPath> dataFiles,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
