using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Stores the password; the app secret is needed to store it.
    /// </summary>
    public delegate object SetAppPasswordDelegate(App app, AppPassword appPassword, AppSecret appSecret, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
