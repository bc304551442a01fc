/*
 * Signature for uninstalling an app. Optional handlers cover a missing app root directory and
 * unauthorized access to it.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object UninstallAppDelegate(
        App app,
        HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null);
}
