using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// A lock held on a file, released when disposed.
    /// </summary>
    public interface IFileLockDisposable : IBaseDisposable, IDisposable
    {
    }
}
