/*
 * Signature that runs an action step, given as AppRemoteActionStepInfo, in the action temp
 * directory; the UnauthorizedAccess handler is optional.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object ExecuteAppActionStepDelegate(
        App app,
        Path appActionTempDirPath,
        AppRemoteActionStepInfo appActionStepInfo,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
