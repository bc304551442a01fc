using System;

namespace TalteNo.Network
{
    /// <summary>
    /// A buffered response body stream that its owner disposes.
    /// </summary>
    public interface IBufferedHttpResponseBodyStreamDisposable : IBufferedHttpResponseBodyStream, IDisposable
    {
    }
}
