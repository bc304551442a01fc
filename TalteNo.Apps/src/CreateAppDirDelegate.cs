/*
 * Delegate for creating an app directory at a path for a version, with required handlers for
 * access denial, a conflicting directory and a conflicting file.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate object CreateAppDirDelegate(App app, AppPath path, AppVersionId versionId, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionDelegate<ConflictingAppDir> onConflictingAppDir, HandleExceptionDelegate<ConflictingAppFile> onConflictingAppFile);
}
