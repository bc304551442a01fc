using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="GetFileLock"/>.
    /// </summary>
    public delegate IFileLockDisposable GetFileLockDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null,
        HandleExceptionAndReturnDelegate<FileAlreadyInUse> onFileAlreadyInUse = null);
}
