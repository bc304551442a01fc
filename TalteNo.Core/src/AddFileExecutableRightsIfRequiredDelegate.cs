using TalteNo.Core.CSharp;
using System;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="AddFileExecutableRightsIfRequired"/>.
    /// </summary>
    public delegate object AddFileExecutableRightsIfRequiredDelegate(
        Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile = null);
}
