using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DeleteDirRecursively"/>.
    /// </summary>
    public delegate object DeleteDirRecursivelyDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingDir> onNotExistingDir = null);
}
