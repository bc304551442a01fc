using System;

namespace TalteNo.Network
{
    /// <summary>
    /// A streamed response that the caller owns; disposing it closes the connection.
    /// </summary>
    public interface IHttpStreamedResponseDisposable : IHttpStreamedResponse, IDisposable
    {
    }
}
