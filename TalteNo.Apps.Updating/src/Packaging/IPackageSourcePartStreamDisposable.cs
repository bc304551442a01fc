using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package source part stream, its response closed when disposed.
    /// </summary>
    public interface IPackageSourcePartStreamDisposable : IPackageSourcePartStream, IDisposable
    {
    }
}
