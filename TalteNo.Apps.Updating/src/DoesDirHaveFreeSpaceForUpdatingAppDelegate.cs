/*
 * Signature of a check that answers whether there is enough free space to update an app to a
 * target version from a remote. It takes an optional license key and password, a validation mode
 * and a cancellation token.
 */
using System.Threading;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Returns bool. All ten handlers are HandleExceptionAndReturnDelegate variants that default to
    /// null. The parameters match GetAppPackagesUpdateTaskEstimatedTotalBytesCountDelegate apart
    /// from the added CancellationToken.
    /// </summary>
    public delegate bool DoesDirHaveFreeSpaceForUpdatingAppDelegate(
        App app, AppRemote appRemote,
        AppVersionId appTargetVersionId, AppLicenseKey? appLicenseKey, AppPassword? appPassword, AppValidationMode appValidationMode,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null,
        HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null,
        HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null,
        HandleExceptionAndReturnDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired = null,
        HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
