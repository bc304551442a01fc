/*
 * Signature for validating a license key against an app secret and saving it for the app,
 * returning an AppLicenseSecret. Handlers cover blocked or invalid keys and unauthorized access.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate AppLicenseSecret ValidateAndSaveAppLicenseKeyDelegate(App app, AppSecret appSecret, AppLicenseKey licenseKey,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
