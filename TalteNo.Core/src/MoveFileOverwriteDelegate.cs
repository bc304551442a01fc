using TalteNo.Core.CSharp;
using System;
using System.Threading;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="MoveFileOverwrite"/>.
    /// </summary>
    public delegate object MoveFileOverwriteDelegate(
        Path path,
        Path newPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile = null,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir = null);
}
