using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="CreateFile"/>.
    /// </summary>
    public delegate IFileWriteStreamDisposable CreateFileDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<ConflictingFile> onConflictingFile = null,
        HandleExceptionAndReturnDelegate<ConflictingDir> onConflictingDir = null);
}
