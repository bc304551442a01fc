using System;
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="MoveDir"/>.
    /// </summary>
    public delegate object MoveDirDelegate(
        Path path,
        Path newPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingDir> onNotExistingDir = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null,
        HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir = null);
}
