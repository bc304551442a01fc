/*
 * Delegate for deleting an app's whole metadata file; its only handler is for access denial.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object DeleteAppMetaDataFileDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
