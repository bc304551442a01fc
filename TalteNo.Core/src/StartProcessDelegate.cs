using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="StartProcess"/>.
    /// </summary>
    public delegate ProcessId StartProcessDelegate(
        Path executablePath,
        Text? executableArgs,
        ImmutableArray<EnvVarInfo> executableEnvVarsInfo,
        Path workingDirPath,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null);
}
