using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DeleteFileIfExists"/>.
    /// </summary>
    public delegate object DeleteFileIfExistsDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
