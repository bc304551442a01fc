/*
 * Signature for restoring an app described by an UpdateAppContext. It is cancellable and has
 * optional handlers for unauthorized access and a missing remote version.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object RestoreAppDelegate(
        UpdateAppContext context,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<Remote.AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
