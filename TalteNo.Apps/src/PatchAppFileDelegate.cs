/*
 * Delegate for patching one app file from a patch file path under a version patch id; it returns
 * object. Its required handlers cover access denial, a missing app file, a missing diff file and a
 * patching failure.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Librsync;

namespace TalteNo.Apps
{
    public delegate object PatchAppFileDelegate(App app, AppPath path, Core.IO.Path patchFilePath, AppVersionPatchId versionPatchId, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile, HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile, HandleExceptionDelegate<AppFilePatchingFailure> onAppFilePatchingFailure);
}
