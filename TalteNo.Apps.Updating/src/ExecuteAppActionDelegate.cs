/*
 * Signature that runs one remote action for an app and returns object, with an optional
 * UnauthorizedAccess handler.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object ExecuteAppActionDelegate(
        App app,
        AppRemoteActionInfo appActionInfo,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
