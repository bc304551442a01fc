/*
 * Returns the license secret for an app and a given license key, or null; the access handler is
 * required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppLicenseSecret? GetAppLicenseSecretDelegate(App app, AppLicenseKey licenseKey, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
