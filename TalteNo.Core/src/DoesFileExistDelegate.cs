using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DoesFileExist"/>.
    /// </summary>
    public delegate bool DoesFileExistDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
