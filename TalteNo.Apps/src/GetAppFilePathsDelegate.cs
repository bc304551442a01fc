/*
 * Returns an immutable array of app file paths; the access handler is optional here.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<AppPath> GetAppFilePathsDelegate(App app,
        HandleExceptionAndReturnDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess = null);
}
