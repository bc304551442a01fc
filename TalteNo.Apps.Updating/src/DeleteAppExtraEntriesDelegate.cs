/*
 * Signature for deleting an app's extra entries; the handler defaults to null.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object DeleteAppExtraEntriesDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
