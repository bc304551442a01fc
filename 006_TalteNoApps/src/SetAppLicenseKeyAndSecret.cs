using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Stores the license key and secret together in a single call.
    /// </summary>
    public delegate object SetAppLicenseKeyAndSecretDelegate(App app, AppLicenseKey licenseKey, AppLicenseSecret licenseSecret, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
