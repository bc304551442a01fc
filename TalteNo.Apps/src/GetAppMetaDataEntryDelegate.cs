/*
 * Returns the metadata entry at an app path, or null; the access handler is optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppMetaDataEntry? GetAppMetaDataEntryDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
