/*
 * Deletes an app file by path; unlike the IfExists variant, it also takes a handler for
 * NotExistingAppFile.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object DeleteAppFileDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile);
}
