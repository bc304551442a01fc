using System;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A pack1 file source stream, closed when disposed.
    /// </summary>
    public interface IPack1FileSourceStreamDisposable : IPack1FileSourceStream, IDisposable
    {
    }
}
