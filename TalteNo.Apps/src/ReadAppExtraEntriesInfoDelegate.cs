/*
 * Reads the app's extra entry infos into an immutable array; the access handler is required.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate Core.CSharp.ImmutableArray<AppExtraEntryInfo> ReadAppExtraEntriesInfoDelegate(
        App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
