/*
 * Signature for deleting the given redundant AppPath entries of an app; the handler is optional.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object DeleteRedundantAppEntriesDelegate(App app, ImmutableArray<AppPath> entries, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
