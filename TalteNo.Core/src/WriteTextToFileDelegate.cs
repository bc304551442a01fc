using System;
using System.Threading;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="WriteTextToFile"/>.
    /// </summary>
    public delegate object WriteTextToFileDelegate(
        Path path,
        Text text,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir = null,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile = null);
}
