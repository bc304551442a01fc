/*
 * Signature for updating an app's start info from an UpdateAppContext. It is cancellable and has
 * optional handlers for unauthorized access and a missing remote version.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object UpdateAppStartInfoDelegate(
        UpdateAppContext context,
        CancellationToken cancellationToken,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<Remote.AppRemoteVersionNotFound> onAppRemoteVersionNotFound = null);
}
