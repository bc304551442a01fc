/*
 * Returns the app's license key or null; the access handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppLicenseKey? GetAppLicenseKeyDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
