/*
 * Signature that runs a download-file action step for an app in the action's temp directory, with
 * an optional UnauthorizedAccess handler.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object ExecuteAppActionDownloadFileStepDelegate(
        App app, Path appActionTempDirPath,
        AppRemoteActionDownloadFileStepInfo appActionDownloadFileStepInfo,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
