/*
 * Returns an immutable array of the app's entry paths; unlike GetAppFilePathsDelegate, the access
 * handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<AppPath> GetAppEntryPathsDelegate(App app,
        HandleExceptionAndReturnDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess);
}
