/*
 * Returns a bool for whether an app directory exists; the access handler is required here.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate bool DoesAppDirExistDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
