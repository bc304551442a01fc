/*
 * Delegate for removing the metadata entry keyed by an app path, with an access handler.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object DeleteAppMetaDataEntryDelegate(App app, AppPath path, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
