/*
 * Validates a license key against an app secret, given an optional last AppLicenseSecret, and
 * returns an AppLicenseSecret. It takes no App and no unauthorized-access handler.
 */
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public delegate AppLicenseSecret ValidateAppLicenseKeyADelegate(AppSecret appSecret, AppLicenseKey licenseKey,
        AppLicenseSecret? lastLicenseSecret,
        CancellationToken cancellationToken,
        HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey = null,
        HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey = null);
}
