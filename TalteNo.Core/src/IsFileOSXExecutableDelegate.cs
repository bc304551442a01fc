using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="IsFileOSXExecutable"/>.
    /// </summary>
    public delegate bool IsFileOSXExecutableDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null);
}
