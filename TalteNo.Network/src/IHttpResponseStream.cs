/*
 * Defines the disposable shapes of a streamed HTTP response: a status code, a character set and a
 * body stream that is read chunk by chunk into a caller's buffer. Each read takes its own
 * cancellation token and connection-failure handler. The buffered variants differ only in their
 * body stream, which also reports a count of buffered bytes.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.Net;
using System.Threading;

namespace TalteNo.Network
{
    public interface IHttpResponseBodyStream : IBaseDisposable
    {
        StreamReadResult Read(Buffer<byte> buffer, CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure);
    }

    public interface IBufferedHttpResponseBodyStream : IHttpResponseBodyStream
    {
        BytesCount GetBufferedBytes();
    }

    public interface IHttpStreamedResponse : IBaseDisposable
    {
        HttpStatusCode StatusCode { get; }

        HttpResponseCharacterSet CharacterSet { get; }

        IHttpResponseBodyStream BodyStream { get; }
    }

    /// <summary>
    /// Does not extend IHttpStreamedResponse, so it cannot be passed where that interface is
    /// required, even though both expose the same status and character set.
    /// </summary>
    public interface IBufferedHttpStreamedResponse : IBaseDisposable
    {
        HttpStatusCode StatusCode { get; }

        HttpResponseCharacterSet CharacterSet { get; }

        IBufferedHttpResponseBodyStream BodyStream { get; }
    }
}
