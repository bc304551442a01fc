using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="CopyFile"/>.
    /// </summary>
    public delegate object CopyFileDelegate(
        Path sourcePath,
        Path targetPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir = null);
}
