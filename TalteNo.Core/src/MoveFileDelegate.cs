using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="MoveFile"/>.
    /// </summary>
    public delegate object MoveFileDelegate(
        Path path,
        Path newPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir = null);
}
