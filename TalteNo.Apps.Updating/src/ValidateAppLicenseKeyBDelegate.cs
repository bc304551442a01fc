/*
 * Has the same signature as ValidateAndSaveAppLicenseKeyDelegate: it takes the App, secret and key
 * and returns an AppLicenseSecret, but unlike ValidateAppLicenseKeyADelegate it has no last-secret
 * parameter.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate AppLicenseSecret ValidateAppLicenseKeyBDelegate(App app, AppSecret appSecret, AppLicenseKey licenseKey,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
