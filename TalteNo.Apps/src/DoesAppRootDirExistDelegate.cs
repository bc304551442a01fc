/*
 * Returns a bool for whether the root directory exists; its only handler, for root directory
 * access denial, may be omitted.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate bool DoesAppRootDirExistDelegate(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null);
}
