/*
 * Signature that estimates the total BytesCount of the app packages update task for moving an app
 * to a target version from a remote.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// Takes the same inputs as DoesDirHaveFreeSpaceForUpdatingAppDelegate except the
    /// CancellationToken. The license key and password are nullable, so either may be omitted. All
    /// ten handlers are HandleExceptionAndReturnDelegate variants that default to null.
    /// </summary>
    public delegate BytesCount GetAppPackagesUpdateTaskEstimatedTotalBytesCountDelegate(
        App app, AppRemote appRemote, AppVersionId appTargetVersionId,
        AppLicenseKey? appLicenseKey, AppPassword? appPassword, AppValidationMode appValidationMode,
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
