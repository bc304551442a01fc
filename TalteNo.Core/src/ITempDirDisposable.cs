using System;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// A temporary directory, deleted with its content when disposed.
    /// </summary>
    public interface ITempDirDisposable : ITempDir, IDisposable
    {
    }
}
