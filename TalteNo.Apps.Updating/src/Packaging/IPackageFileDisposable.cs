using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package file, its stream closed when disposed.
    /// </summary>
    public interface IPackageFileDisposable : IPackageFile, IDisposable
    {
    }
}
