using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DeleteDirIfExists"/>.
    /// </summary>
    public delegate object DeleteDirIfExistsDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotEmptyDir> onNotEmptyDir = null);
}
