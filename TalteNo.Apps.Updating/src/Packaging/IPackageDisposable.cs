using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A package, its streams closed when disposed.
    /// </summary>
    public interface IPackageDisposable : IPackage, IDisposable
    {
    }
}
