/*
 * Signature for restoring a single app file at an AppPath within an UpdateAppContext, with the
 * same optional handlers as RestoreAppDelegate.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object RestoreAppFileDelegate(
        UpdateAppContext context, AppPath appFilePath,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<Remote.AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
