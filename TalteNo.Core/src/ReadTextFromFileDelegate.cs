using TalteNo.Core.CSharp;
using System;
using System.Threading;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="ReadTextFromFile"/>.
    /// </summary>
    public delegate Text ReadTextFromFileDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null);
}
