using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package file stream, closed when disposed.
    /// </summary>
    public interface IPackageFileStreamDisposable : IPackageFileStream, IDisposable
    {
    }
}
