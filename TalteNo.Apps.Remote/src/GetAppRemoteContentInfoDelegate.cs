/*
 * Declares a fetch of package info for a whole version's content rather than for one file in it.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// Unlike the per-file lookups, every failure handler defaults to null, so callers may leave
    /// any of them out.
    /// </summary>
    public delegate AppRemotePackageInfo GetAppRemoteContentInfoDelegate(AppRemote appRemote, AppVersionId versionId, AppLicenseSecret? licenseSecret, AppPassword? password, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null, HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
