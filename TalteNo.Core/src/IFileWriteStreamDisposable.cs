using System;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// A file opened for writing, closed when disposed.
    /// </summary>
    public interface IFileWriteStreamDisposable : IFileWriteStream, IDisposable
    {
    }
}
