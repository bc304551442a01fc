using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="CreateParentDir"/>.
    /// </summary>
    public delegate object CreateParentDirDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null);
}
