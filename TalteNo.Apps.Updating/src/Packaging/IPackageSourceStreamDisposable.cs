using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package source stream, closed when disposed.
    /// </summary>
    public interface IPackageSourceStreamDisposable : IPackageSourceStream, IDisposable
    {
    }
}
