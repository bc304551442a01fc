using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Passing null clears the stored start info.
    /// </summary>
    public delegate object SetAppStartInfoDelegate(App app, AppStartInfo? value, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
