using System;

namespace TalteNo.Network
{
    /// <summary>
    /// A response body stream that its owner disposes.
    /// </summary>
    public interface IHttpResponseBodyStreamDisposable : IHttpResponseBodyStream, IDisposable
    {
    }
}
