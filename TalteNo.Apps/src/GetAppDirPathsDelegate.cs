/*
 * Returns an immutable array of the app's directory paths; the access handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<AppPath> GetAppDirPathsDelegate(App app,
        HandleExceptionAndReturnDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess);
}
