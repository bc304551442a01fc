/*
 * Signature that runs an execute-file action step in the action temp directory; it takes no
 * exception handlers.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate object ExecuteAppActionExecuteFileStepDelegate(
        App app, Path appActionTempDirPath,
        AppRemoteActionExecuteFileStepInfo appActionExecuteFileStepInfo);
}
