/*
 * Signature for deleting all of an app's entries; the handler is optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object DeleteAllAppEntriesDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
