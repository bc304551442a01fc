using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO.Hashing
{
    /// <summary>
    /// Delegate of <see cref="GetFilexxHash"/>.
    /// </summary>
    public delegate Hash GetFilexxHashDelegate(
        Path path,
            xxHashSeed seed,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null);
}
