using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DeleteDir"/>.
    /// </summary>
    public delegate object DeleteDirDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingDir> onNotExistingDir = null,
        HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir = null);
}
