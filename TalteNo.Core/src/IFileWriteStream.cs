/*
 * Declares a writable file whose Write takes a byte buffer and optional handlers for unauthorized
 * access or exhausted disk space.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// A file opened for writing.
    /// </summary>
    public interface IFileWriteStream : IBaseDisposable
    {
        void Write(Buffer<byte> buffer, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
            HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace = null);
    }
}
