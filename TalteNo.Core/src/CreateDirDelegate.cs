using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="CreateDir"/>.
    /// </summary>
    public delegate object CreateDirDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null);
}
