/*
 * Returns a bool for whether an app file is executable on the current platform, with required
 * access and missing-file handlers.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate bool IsAppFileCurrentPlatformExecutableDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<NotExistingAppFile> onNotExistingAppFile);
}
