/*
 * Returns an IFileWriteStreamDisposable for a new app file at a path; all three handlers are
 * required, and the file-conflict handler comes before the directory-conflict one, unlike
 * CreateAppDirDelegate.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate IFileWriteStreamDisposable CreateAppFileDelegate(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<ConflictingAppFile> onConflictingAppFile, HandleExceptionAndReturnDelegate<ConflictingAppDir> onConflictingAppDir);
}
