using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Passing null clears the secret. A missing root dir or denied access each go to their own
    /// handler.
    /// </summary>
    public delegate object SetAppSecretDelegate(App app, AppSecret? value,
        HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir);
}
