using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DeleteDirRecursivelyIfExists"/>.
    /// </summary>
    public delegate object DeleteDirRecursivelyIfExistsDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
