/*
 * Returns the app's AppInfo, which is not nullable, with an optional access handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppInfo GetAppInfoDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
