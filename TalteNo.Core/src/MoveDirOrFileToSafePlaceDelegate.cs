using TalteNo.Core.CSharp;
using System;
using System.Threading;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="MoveDirOrFileToSafePlace"/>.
    /// </summary>
    public delegate object MoveDirOrFileToSafePlaceDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
