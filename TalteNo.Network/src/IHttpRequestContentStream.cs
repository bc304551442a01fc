using System;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Network
{
    /// <summary>
    /// Request body source; Read fills part of the buffer per call, so callers loop until the
    /// result signals the end.
    /// </summary>
    public interface IHttpRequestContentStream : IBaseDisposable
    {
        /// <summary>
        /// Length of the content.
        /// </summary>
        BytesCount Length { get; }

        /// <summary>
        /// Reads part of the content into the buffer.
        /// </summary>
        StreamReadResult Read(Buffer<byte> buffer);
    }
}
