/*
 * Sends one HTTP request through HttpWebRequest and returns the status code, the character set and
 * a body that the caller reads as a stream. DelegateExecute is the entry point handed out as a
 * GetHttpStreamedResponseDelegate. It checks the arguments and calls Execute. Network errors
 * become ConnectionFailure and go to an optional handler; any other unexpected error is logged and
 * wrapped in FunctionFatalError. Execute sets up the request in a fixed order: method, timeout,
 * byte range, extra headers, then the content, which goes last because writing it opens the
 * request stream. The returned HttpStreamedResponse owns an HttpResponseBodyStream, which owns the
 * network stream, so disposing the response closes both; the three log delegates from the
 * constructor are shared with both nested types.
 */
using System;
using System.Net.Cache;
using System.Net.Http;
using System.Reflection;
using TalteNo.Core.CSharp;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.IO;

namespace TalteNo.Network
{
    /// <summary>
    /// Holds only the log delegates and keeps no per-request state, so each call builds and sends
    /// its own HttpWebRequest.
    /// </summary>
    public class GetHttpStreamedResponse
    {
        /// <summary>
        /// Returns an open response whose body has not been read yet; the caller must dispose it to
        /// release the network stream.
        /// </summary>
        private IHttpStreamedResponseDisposable Execute(HttpRequestInfo requestInfo, Timeout? timeout)
        {
            var request = CreateRequest(requestInfo.Address);

            SetRequestMethod(request, requestInfo.Method);
            SetRequestTimeout(request, timeout);
            // A null BytesRange sends no Range header, so the whole resource is requested.
            if (requestInfo.BytesRange != null)
            {
                SetRequestRange(request, requestInfo.BytesRange.Value);
            }

            foreach (var header in requestInfo.Headers)
            {
                // Goes through the reflected AddWithoutValidate, like the Range header, so the
                // names and values are added without WebHeaderCollection's public checks.
                HttpWebRequestAddWithoutValidate.Invoke(request.Headers, new object[]
                {
                    (string) header.Name,
                    (string) header.Value
                });
            }

            // Content is written last; once GetRequestStream has been called, the request's
            // headers can no longer be changed.
            if (requestInfo.Content != null)
            {
                SetRequestContent(request, requestInfo.Content.Value);
            }

            // Non-success statuses such as 404 come back here as ordinary responses rather than
            // exceptions; see GetRequestResponse.
            var response = GetRequestResponse(request);

            var characterSet = response.CharacterSet;
            // If the server names no charset, the response is tagged ISO-8859-1.
            if (string.IsNullOrEmpty(characterSet))
            {
                characterSet = "ISO-8859-1";
            }

            var responseStream = response.GetResponseStream();
            Assert.IsNotNull(responseStream);

            // From here the body wrapper owns responseStream, and disposing the body disposes that
            // stream.
            var body = NewHttpResponseBodyStream(responseStream);

            // If building the response throws, the body is disposed here so the network stream is
            // not left open.
            try
            {
                var httpStreamedResponse = NewHttpStreamedResponse(response.StatusCode, new HttpResponseCharacterSet(characterSet), body);

                // Passes ownership of the body to the response, so a single Dispose on the result
                // closes the body stream too.
                httpStreamedResponse.AttachDisposable(body);

                return httpStreamedResponse;
            }
            catch (Exception)
            {
                body.Dispose();
                throw;
            }
        }

        private HttpWebRequest CreateRequest(HttpAddress address)
        {
            // The implicit HttpAddress-to-Uri conversion supplies the Uri, which is already
            // limited to http or https.
            var httpWebRequest = WebRequest.CreateHttp(address);
            // NoCacheNoStore skips any cache and keeps the response out of one, so every call goes
            // to the server.
            httpWebRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            Assert.IsNotNull(httpWebRequest);
            return httpWebRequest;
        }

        private void SetRequestMethod(HttpWebRequest request, HttpRequestMethod method)
        {
            // Only Get and Post are mapped; any other enum value throws UnpredictedCondition
            // before anything is sent.
            switch (method)
            {
                case HttpRequestMethod.Get:
                    request.Method = "Get";
                    break;

                case HttpRequestMethod.Post:
                    request.Method = "Post";
                    break;

                default:
                    throw new UnpredictedCondition("Unsupported HTTP request method: " + request.Method);
            }
        }

        private void SetRequestTimeout(HttpWebRequest request, Timeout? timeout)
        {
            // A null timeout becomes -1, which HttpWebRequest treats as no time limit.
            if (timeout != null)
            {
                // Clamped before the cast: 30 seconds gives 30000, and anything over int.MaxValue
                // milliseconds (about 24.8 days) becomes int.MaxValue instead of overflowing.
                request.Timeout = (int) Math.Min(
                    int.MaxValue,
                    timeout.Value.Value.TotalMilliseconds);
            }
            else
            {
                request.Timeout = -1;
            }
        }

        private void SetRequestRange(HttpWebRequest request, HttpRequestBytesRange range)
        {
            // Start 0 with End 499 gives "bytes=0-499"; start 100 with a null End gives
            // "bytes=100-", meaning from byte 100 to the end.
            var rangeStartText = range.Start.ToString();
            var rangeEndText = range.End?.ToString() ?? string.Empty;

            // Checks that the reflection lookup in HttpWebRequestAddWithoutValidate found the
            // method before it is invoked.
            Assert.IsNotNull(HttpWebRequestAddWithoutValidate);
            HttpWebRequestAddWithoutValidate.Invoke(request.Headers, new object[]
            {
                "Range",
                "bytes=" + rangeStartText + "-" + rangeEndText
            });
        }

        /// <summary>
        /// Sets Content-Type and Content-Length from the content, then copies the content stream
        /// into the request body.
        /// </summary>
        private void SetRequestContent(HttpWebRequest request, HttpRequestContent content)
        {
            // RFC 2616 requires Content-Type header to be set for HTTP POST
            switch (content.Type)
            {
                // Only these two content types are mapped; any other value throws
                // ArgumentOutOfRangeException before the request stream is opened.
                case HttpRequestContentType.ApplicationXWWWFormUrlEncoded:
                    request.ContentType = "application/x-www-form-urlencoded";
                    break;
                case HttpRequestContentType.MultipartFormData:
                    request.ContentType = "multipart/form-data";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // required for HTTP POST method - we do not forward chunked data
            request.ContentLength = (long) content.Stream.Length;

            Stream requestStream;

            // Opening the request stream is the first network contact for a body request, so
            // failures here are wrapped in ConnectionFailure as they are for the response.
            try
            {
                requestStream = request.GetRequestStream();
            }
            catch (HttpRequestException exception)
            {
                throw new ConnectionFailure(exception);
            }
            catch (OperationCanceledException exception)
            {
                throw new ConnectionFailure(exception);
            }
            catch (WebException exception)
            {
                throw new ConnectionFailure(exception);
            }

            // The request stream is disposed even if a read or write throws, which ends the
            // upload.
            using (requestStream)
            {
                // A 4 MiB buffer (4 * 1024 * 1024 = 4194304 bytes) is reused for every chunk of
                // the copy.
                var buffer = Buffer<byte>.CreateOfLength(new BufferLength(4 * 1024 * 1024));
                var readResult = content.Stream.Read(buffer);

                // Copies until the content stream reports end of stream; an empty stream writes
                // nothing and leaves a zero-length body.
                while (readResult.IsNotEndOfStream)
                {
                    // Writes only the bytes the last read filled, from the start of the buffer's
                    // array.
                    requestStream.Write(buffer.Array, 0, (int) readResult.Length);
                    readResult = content.Stream.Read(buffer);
                }
            }
        }

        /// <summary>
        /// Network and cancellation errors become ConnectionFailure, but an HTTP error status is
        /// returned as a response so callers can inspect it.
        /// </summary>
        private HttpWebResponse GetRequestResponse(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse) request.GetResponse();
            }
            catch (HttpRequestException exception)
            {
                throw new ConnectionFailure(exception);
            }
            catch (OperationCanceledException exception)
            {
                throw new ConnectionFailure(exception);
            }
            catch (WebException exception)
            {
                // ProtocolError with a response attached means the server answered with an error
                // status; that response is returned with its real status code and body.
                if (exception.Status == WebExceptionStatus.ProtocolError && exception.Response != null)
                {
                    return (HttpWebResponse)exception.Response;
                }

                // Any other WebException status, such as a failed name lookup or timeout, is a
                // connection failure.
                throw new ConnectionFailure(exception);
            }
        }

        /// <summary>
        /// These three delegates are passed unchanged to every response and body stream this
        /// instance creates.
        /// </summary>
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        private HttpStreamedResponse NewHttpStreamedResponse(
            HttpStatusCode statusCode,
            HttpResponseCharacterSet characterSet,
            IHttpResponseBodyStream bodyStream)
        {
            return new HttpStreamedResponse(statusCode, characterSet, bodyStream, Log, BeginLogRegion, EndLogRegion);
        }

        private HttpResponseBodyStream NewHttpResponseBodyStream(Stream stream)
        {
            return new HttpResponseBodyStream(stream, Log, BeginLogRegion, EndLogRegion);
        }

        public GetHttpStreamedResponse(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Matches GetHttpStreamedResponseDelegate; this is the only path by which callers reach
        /// Execute.
        /// </summary>
        private IHttpStreamedResponseDisposable DelegateExecute(HttpRequestInfo requestInfo, Timeout? timeout,
            HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
        {
            Arg.IsValid(requestInfo, nameof(requestInfo));
            Arg.IsValid(timeout, nameof(timeout));

            try
            {
                return Execute(requestInfo, timeout);
            }
            catch (ConnectionFailure exception)
            {
                // With no handler, the ConnectionFailure reaches the caller unchanged.
                if (onConnectionFailure == null)
                {
                    throw;
                }

                // The handler decides the result: null makes the call return null, and any other
                // value must be an IHttpStreamedResponseDisposable or the cast throws.
                object value = onConnectionFailure(exception);

                if (value == null)
                {
                    return null;
                }

                return (IHttpStreamedResponseDisposable) value;
            }
            catch (OperationCanceledException)
            {
                // Cancellations raised by the wrapped network calls are already ConnectionFailure,
                // so only cancellations from elsewhere reach this catch; they are logged at Info
                // level and rethrown as is.
                LogInfo("GetHttpStreamedResponse has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown without wrapping, so a FunctionFatalError from a nested call is not
                // wrapped a second time.
                LogError("GetHttpStreamedResponse failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Every other exception is logged with its details and wrapped in
                // FunctionFatalError, so callers only have to handle ConnectionFailure,
                // cancellation and FunctionFatalError.
                LogError("GetHttpStreamedResponse finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetHttpStreamedResponseDelegate GetDelegate()
        {
            // The method group binds to this instance, so the delegate keeps the instance and its
            // log delegates alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory runs on each resolve unless a lifetime is configured, building a new
            // instance from the registered log delegates and registering only its delegate.
            builder.Register<GetHttpStreamedResponseDelegate>(context => new GetHttpStreamedResponse(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The four helpers differ only in the LogMessageType they put on the LogMessage sent to
        /// Log.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Trace,
                    exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Info,
                    exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Warning,
                    exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Error,
                    exception));
        }

        /// <summary>
        /// Immutable result of Execute; its only resources are the disposables attached to it, in
        /// practice the body stream.
        /// </summary>
        private class HttpStreamedResponse : IDisposable, IHttpStreamedResponseDisposable, IHttpStreamedResponse, IBaseDisposable
        {
            private const string ClassName = "HttpStreamedResponse";
            /// <summary>
            /// Created on the first AttachDisposable call and left null if nothing is attached.
            /// </summary>
            private List<IDisposable> _attachedDisposables;
            /// <summary>
            /// Records whether Dispose has already run, so repeated Dispose calls do nothing.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private void Constructor()
            {
                // no op
            }

            private void DisposeManaged()
            {
                // no op
            }

            private void DisposeUnmanaged()
            {
                // no op
            }

            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }

            public HttpStatusCode StatusCode { get; }
            public HttpResponseCharacterSet CharacterSet { get; }
            public IHttpResponseBodyStream BodyStream { get; }

            public HttpStreamedResponse(
                HttpStatusCode statusCode,
                HttpResponseCharacterSet characterSet,
                IHttpResponseBodyStream bodyStream,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsNotNull(bodyStream, nameof(bodyStream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                StatusCode = statusCode;
                CharacterSet = characterSet;
                BodyStream = bodyStream;

                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            /// <summary>
            /// The finalizer passes false, so attached objects are not touched from the finalizer
            /// thread, where they may already have been finalized.
            /// </summary>
            ~HttpStreamedResponse()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Attached disposables are disposed in the order they were added, and only on an
            /// explicit Dispose.
            /// </summary>
            private void Dispose(bool isDisposing)
            {
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        foreach (IDisposable attachedDisposable in _attachedDisposables)
                        {
                            attachedDisposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Ownership passes to this response; each attached object is disposed when the
            /// response is disposed.
            /// </summary>
            public void AttachDisposable(IDisposable disposable)
            {
                Assert.IsNotNull(disposable);

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
            }

            private void LogTrace(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Trace,
                        exception));
            }

            private void LogInfo(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Info,
                        exception));
            }

            private void LogWarning(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Warning,
                        exception));
            }

            private void LogError(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Error,
                        exception));
            }
        }

        /// <summary>
        /// Wraps the network response stream, turning read failures into ConnectionFailure and
        /// closing the stream when disposed.
        /// </summary>
        private class HttpResponseBodyStream : IDisposable, IHttpResponseBodyStreamDisposable, IHttpResponseBodyStream, IBaseDisposable
        {
            private const string ClassName = "HttpResponseBodyStream";
            private List<IDisposable> _attachedDisposables;
            private readonly ObjectDisposalHandler _disposalHandler;

            private void Constructor()
            {
                // no op
            }

            private void DisposeManaged()
            {
                // Closes the wrapped network stream; after this, Read throws through the disposal
                // check.
                Stream.Dispose();
            }

            private void DisposeUnmanaged()
            {
                // no op
            }

            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }
            private Stream Stream { get; }

            /// <summary>
            /// Follows the same error scheme as DelegateExecute: ConnectionFailure goes to the
            /// optional handler, cancellation is logged and rethrown, and other exceptions become
            /// FunctionFatalError.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer, System.Threading.CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
            {
                // Reading after Dispose fails here instead of on the closed stream.
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, nameof(buffer));

                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (ConnectionFailure exception)
                {
                    if (onConnectionFailure == null)
                    {
                        throw;
                    }

                    // A null from the handler makes Read return default(StreamReadResult); any
                    // other value must be a StreamReadResult or the cast throws.
                    object value = onConnectionFailure(exception);

                    if (value == null)
                    {
                        return default;
                    }

                    return (StreamReadResult) value;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("HttpResponseBodyStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("HttpResponseBodyStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("HttpResponseBodyStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }


            private StreamReadResult ExecuteRead(Buffer<byte> buffer, System.Threading.CancellationToken cancellationToken)
            {
                // The token is only checked before the read, which is outside the wrapping try, so
                // a cancellation here stays an OperationCanceledException and is not turned into
                // ConnectionFailure.
                cancellationToken.ThrowIfCancellationRequested();

                int length;

                try
                {
                    // A blocking read that fills at most buffer.Length bytes starting at
                    // buffer.Offset; the token is not passed in, so it cannot stop a read that is
                    // already waiting.
                    length = Stream.Read(buffer.Array, (int)buffer.Offset, (int)buffer.Length);
                }
                catch (HttpRequestException exception)
                {
                    throw new ConnectionFailure(exception);
                }
                catch (OperationCanceledException exception)
                {
                    throw new ConnectionFailure(exception);
                }
                catch (IOException exception)
                {
                    throw new ConnectionFailure(exception);
                }
                catch (WebException exception)
                {
                    throw new ConnectionFailure(exception);
                }

                // The byte count is passed on as is; a Stream.Read result of 0 means the response
                // body has ended.
                return new StreamReadResult(new StreamReadLength(length));
            }

            public HttpResponseBodyStream(
                Stream stream,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Stream = stream;

                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            ~HttpResponseBodyStream()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Same order as in HttpStreamedResponse: close the network stream, then dispose the
            /// attached objects, then mark this object disposed.
            /// </summary>
            private void Dispose(bool isDisposing)
            {
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        foreach (IDisposable attachedDisposable in _attachedDisposables)
                        {
                            attachedDisposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                _disposalHandler.MarkAsDisposed();
            }

            public void AttachDisposable(IDisposable disposable)
            {
                Assert.IsNotNull(disposable);

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
            }

            private void LogTrace(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Trace,
                        exception));
            }

            private void LogInfo(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Info,
                        exception));
            }

            private void LogWarning(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Warning,
                        exception));
            }

            private void LogError(string message, Exception exception = null)
            {
                Log(
                    new LogMessage(
                        message,
                        LogMessageType.Error,
                        exception));
            }
        }

        /// <summary>
        /// Looked up once per process; SetRequestRange and the header loop in Execute both invoke
        /// it on request.Headers.
        /// </summary>
        private static readonly MethodInfo HttpWebRequestAddWithoutValidate = typeof(WebHeaderCollection).GetMethod(
            "AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic
        );
    }
}
