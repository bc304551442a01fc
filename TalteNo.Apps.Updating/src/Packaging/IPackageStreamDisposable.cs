using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package stream, closed when disposed.
    /// </summary>
    public interface IPackageStreamDisposable : IPackageStream, IDisposable
    {
    }
}
