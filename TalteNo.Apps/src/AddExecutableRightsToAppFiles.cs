using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// The delegate that describes the function AddExecutableRightsToAppFiles. It grants
    /// executable rights across the app's files; only unauthorized access is reported.
    /// </summary>
    public delegate object AddExecutableRightsToAppFilesDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
