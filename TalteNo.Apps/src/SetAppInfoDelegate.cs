/*
 * Writes an AppInfo for the app and returns object; the access handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object SetAppInfoDelegate(App app, AppInfo value, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
