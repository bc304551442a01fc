/*
 * Signature for updating an app to a target version from a remote. It takes an optional license
 * key and password, a validation mode, an UpdateAppProgress reporter and a cancellation token.
 */
using System.Threading;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    /// <summary>
    /// These handlers are HandleExceptionDelegate, unlike the HandleExceptionAndReturnDelegate
    /// handlers of the free-space and estimate delegates. There is also an eleventh one,
    /// OutOfAppRootDirFreeSpace, which those two lack. All eleven default to null.
    /// </summary>
    public delegate object UpdateAppDelegate(
        App app, AppRemote appRemote, AppVersionId appTargetVersionId, AppLicenseKey? appLicenseKey, AppPassword? appPassword,
        AppValidationMode appValidationMode,
        ReportProgressDelegate<UpdateAppProgress> reportProgress,
        CancellationToken cancellationToken, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null,
        HandleExceptionDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null,
        HandleExceptionDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null,
        HandleExceptionDelegate<AppLicenseKeyRequired> onAppLicenseKeyRequired = null,
        HandleExceptionDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey = null,
        HandleExceptionDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey = null,
        HandleExceptionDelegate<InvalidAppPassword> onInvalidAppPassword = null,
        HandleExceptionDelegate<AppRemoteNotFound> onAppRemoteNotFound = null,
        HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null,
        HandleExceptionDelegate<OutOfAppRootDirFreeSpace> onOutOfAppRootDirFreeSpace = null);
}
