using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Starts the app and returns its process id. The app must be installed and not need repair; a
    /// missing root dir, denied access, not-installed and needs-repair each go to their own
    /// handler.
    /// </summary>
    public delegate Core.IO.ProcessId StartAppDelegate(App app, Core.Text? appProcessExtraArgsAsText,
        ImmutableArray<EnvVarInfo> appProcessEnvVarsInfo,
        HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
        HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir,
        HandleExceptionAndReturnDelegate<AppIsNotInstalled> onAppIsNotInstalled,
        HandleExceptionAndReturnDelegate<AppNeedsRepair> onAppNeedsRepair);
}
