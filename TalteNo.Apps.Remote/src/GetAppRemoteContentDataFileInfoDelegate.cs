/*
 * Declares a lookup of one data file's package info inside a version's content, keyed by version
 * id and path.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// The result type is nullable, so callers must handle a null result; none of the four handlers
    /// has a default.
    /// </summary>
    public delegate AppRemotePackageDataFileInfo? GetAppRemoteContentDataFileInfoDelegate(AppRemote appRemote, AppVersionId versionId, AppLicenseSecret? licenseSecret, AppPassword? password, AppPath path, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
