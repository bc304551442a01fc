using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A multisource package stream, its sources closed when disposed.
    /// </summary>
    public interface IPackageMultisourceStreamDisposable : IPackageMultisourceStream, IDisposable
    {
    }
}
