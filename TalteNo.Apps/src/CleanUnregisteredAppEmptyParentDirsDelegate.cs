/*
 * Delegate for cleaning empty parent directories at an app path; it returns object and needs an
 * UnauthorizedAccess handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object CleanUnregisteredAppEmptyParentDirsDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
