using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="GetDirFreeSpaceBytesCount"/>.
    /// </summary>
    public delegate BytesCount GetDirFreeSpaceBytesCountDelegate(
        Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingDir> onNotExistingDir = null);
}
