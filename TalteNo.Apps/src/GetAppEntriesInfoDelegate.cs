/*
 * Returns an immutable array of AppEntryInfo for the app; the access handler defaults to null.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<AppEntryInfo> GetAppEntriesInfoDelegate(App app,
        HandleExceptionAndReturnDelegate<Core.IO.UnauthorizedAccess> onUnauthorizedAccess = null);
}
