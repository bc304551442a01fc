using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Delegate of <see cref="DoesFileMagicBytesMatch"/>.
    /// </summary>
    public delegate bool DoesFileMagicBytesMatchDelegate(
        Path path,
        MagicBytes magicBytes,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile = null);
}
