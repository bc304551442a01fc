using System;

namespace TalteNo.Network
{
    /// <summary>
    /// A buffered streamed response that the caller owns; disposing it closes the connection.
    /// </summary>
    public interface IBufferedHttpStreamedResponseDisposable : IBufferedHttpStreamedResponse, IDisposable
    {
    }
}
