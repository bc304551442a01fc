/*
 * Builds, per request, a disposable stream over one byte range of a remote package, and exposes
 * that factory as a GetPackageSourcePartStreamDelegate registered in an Autofac container.
 * Creating the stream does no network work. The first Read issues a single ranged GET through the
 * injected GetBufferedHttpStreamedResponse delegate, checks the status and stores the response,
 * which later reads and GetBufferedBytes reuse. Request, status and body failures become
 * PackageSourceStreamReadFailure, InvalidAppAuthKey or ExpiredAppAuthKey, which Read passes to
 * optional caller handlers; other errors are logged through the injected Log delegate and wrapped
 * in FunctionFatalError. The caller owns the returned stream and must dispose it to release the
 * response and any attached objects.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core;
using TalteNo.Core.IO;
using TalteNo.Network;
using HttpStatusCode = System.Net.HttpStatusCode;
using CancellationToken = System.Threading.CancellationToken;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// Factory for a stream that fetches one part of a package with a single ranged HTTP GET,
    /// opened lazily on the first read.
    /// </summary>
    public class GetPackageSourcePartStream
    {
        /// <summary>
        /// Only constructs the inner stream and makes no network call, so the error handling in
        /// DelegateExecute sees only failures raised while the stream is built.
        /// </summary>
        private IPackageSourcePartStreamDisposable Execute(PackageSourcePartStreamRequest request)
        {
            return NewPackageSourcePartStream(request);
        }

        /// <summary>
        /// Injected dependencies, asserted non-null in the constructor and handed unchanged to
        /// every stream this factory creates.
        /// </summary>
        public GetBufferedHttpStreamedResponseDelegate GetBufferedHttpStreamedResponse { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        private PackageSourcePartStream NewPackageSourcePartStream(PackageSourcePartStreamRequest request)
        {
            return new PackageSourcePartStream(request, GetBufferedHttpStreamedResponse, Log, BeginLogRegion, EndLogRegion);
        }

        public GetPackageSourcePartStream(GetBufferedHttpStreamedResponseDelegate getBufferedHttpStreamedResponse,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getBufferedHttpStreamedResponse);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetBufferedHttpStreamedResponse = getBufferedHttpStreamedResponse;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Cancellation and FunctionFatalError propagate unchanged; other exceptions are logged and
        /// wrapped in FunctionFatalError.
        /// </summary>
        private IPackageSourcePartStreamDisposable DelegateExecute(PackageSourcePartStreamRequest request)
        {
            // Validation runs outside the try, so an invalid request fails directly without being
            // logged or wrapped in FunctionFatalError.
            Arg.IsValid(request, "request");

            try
            {
                return Execute(request);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageSourcePartStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageSourcePartStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageSourcePartStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Returns DelegateExecute bound to this instance, so the delegate keeps the factory and
        /// its dependencies alive, and callers get the logging and wrapping rather than the bare
        /// Execute.
        /// </summary>
        public GetPackageSourcePartStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Uses Autofac's default lifetime, so each resolution builds a new factory from the
            // four resolved delegates and returns its bound delegate; all four delegate types must
            // be registered as well.
            builder.Register<GetPackageSourcePartStreamDelegate>(context =>
                new GetPackageSourcePartStream(
                    context.Resolve<GetBufferedHttpStreamedResponseDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each log helper wraps the message, its level and an optional exception in a LogMessage
        /// and passes it to the injected Log delegate.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }

        /// <summary>
        /// Per-request stream that holds at most one HTTP response, obtained on the first Read and
        /// reused until Dispose; it keeps its own references to the factory's delegates, so it
        /// needs nothing from the factory afterwards.
        /// </summary>
        private class PackageSourcePartStream : IPackageSourcePartStreamDisposable
        {
            /// <summary>
            /// Null until the first ExecuteRead obtains it; once set it is never replaced, and it
            /// is disposed only through Dispose(true).
            /// </summary>
            private IBufferedHttpStreamedResponseDisposable _response;

            /// <summary>
            /// Created on the first AttachDisposable call, so it stays null when nothing is
            /// attached, which Dispose(bool) checks for.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Read and GetBufferedBytes call ThrowIfDisposed on this before doing any work, and
            /// Dispose(bool) uses it to run only once.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "PackageSourcePartStream";

            private PackageSourcePartStreamRequest Request { get; }

            private GetBufferedHttpStreamedResponseDelegate GetBufferedHttpStreamedResponse { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            public PackageSourcePartStream(PackageSourcePartStreamRequest request,
                GetBufferedHttpStreamedResponseDelegate getBufferedHttpStreamedResponse,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(request, "request");
                Arg.IsNotNull(getBufferedHttpStreamedResponse, "getBufferedHttpStreamedResponse");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                Request = request;
                GetBufferedHttpStreamedResponse = getBufferedHttpStreamedResponse;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            /// <summary>
            /// Runs only if Dispose was never called; passing false leaves the response and
            /// attached objects alone, since they may already have been finalized.
            /// </summary>
            ~PackageSourcePartStream()
            {
                Dispose(false);
            }

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
                // Does nothing on a stream that was never read, because _response is still null.
                _response?.Dispose();
            }

            private void DisposeUnmanaged()
            {

            }

            public void Dispose()
            {
                Dispose(true);
                // Suppressing finalization after the explicit dispose keeps the finalizer from
                // running the cleanup path again.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only the first call does work. The response and attached objects are disposed only
            /// on an explicit Dispose.
            /// </summary>
            private void Dispose(bool isDisposing)
            {
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    // The response is disposed before the attached objects, which follow in the
                    // order they were attached. If one of them throws, the rest are skipped and
                    // MarkAsDisposed is not reached, so a later Dispose runs the whole sequence
                    // again.
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Marked last, so IsDisposed turns true only after all cleanup has completed.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Ties another object's lifetime to this stream. It does not check disposal state, so
            /// an object attached after Dispose is never disposed by this stream, and an object
            /// added twice is disposed twice.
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

            /// <summary>
            /// Each failure kind has an optional handler; a null handler rethrows. A null handler
            /// result yields a default StreamReadResult, and any other result must be a
            /// StreamReadResult.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer,
                CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<PackageSourceStreamReadFailure> onPackageSourceStreamReadFailure,
                HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
                HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                // Disposal is checked before the buffer, so a disposed stream reports that even
                // for an invalid buffer; both checks sit outside the try, so their exceptions are
                // neither logged nor wrapped.
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, "buffer");

                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (PackageSourceStreamReadFailure exception)
                {
                    if (onPackageSourceStreamReadFailure == null)
                    {
                        throw;
                    }

                    // The handler runs inside the catch block, so anything it throws, and an
                    // InvalidCastException from the cast below, leaves Read directly without
                    // reaching the later catch clauses of this try.
                    object handledResult = onPackageSourceStreamReadFailure(exception);
                    if (handledResult == null)
                    {
                        return default(StreamReadResult);
                    }

                    return (StreamReadResult) handledResult;
                }
                catch (InvalidAppAuthKey exception)
                {
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }

                    object handledResult = onInvalidAppAuthKey(exception);
                    if (handledResult == null)
                    {
                        return default(StreamReadResult);
                    }

                    return (StreamReadResult) handledResult;
                }
                catch (ExpiredAppAuthKey exception)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    object handledResult = onExpiredAppAuthKey(exception);
                    if (handledResult == null)
                    {
                        return default(StreamReadResult);
                    }

                    return (StreamReadResult) handledResult;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, for example from the token check at the start of ExecuteRead,
                    // gets an info entry and is rethrown unchanged, never wrapped.
                    LogInfo("PackageSourcePartStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageSourcePartStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageSourcePartStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Takes no cancellation token and no failure handlers; it only reports what the
            /// response body has buffered so far.
            /// </summary>
            public BytesCount GetBufferedBytes()
            {
                _disposalHandler.ThrowIfDisposed();

                try
                {
                    return ExecuteGetBufferedBytes();
                }
                catch (OperationCanceledException)
                {
                    LogInfo("PackageSourcePartStream::GetBufferedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageSourcePartStream::GetBufferedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageSourcePartStream::GetBufferedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Zero until the response has been obtained by the first read.
            /// </summary>
            private BytesCount ExecuteGetBufferedBytes()
            {
                if (_response == null)
                {
                    return new BytesCount(0);
                }

                // Counts the bytes of whatever response was stored, whether or not its status
                // passed the checks.
                return _response.BodyStream.GetBufferedBytes();
            }

            /// <summary>
            /// The HTTP request is made only on the first call; later calls keep reading the same
            /// response body.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer,
                CancellationToken cancellationToken)
            {
                // Checked on every call, including before the request; the token is not passed to
                // GetBufferedHttpStreamedResponse and reaches only the body read below.
                cancellationToken.ThrowIfCancellationRequested();

                if (_response == null)
                {
                    // Offsets are absolute within the resource. For example, with part Offset 500,
                    // Size 100 and request Offset 20, the range is 520 to 599, inclusive.
                    long firstByte = (long) (Request.Info.Offset + Request.Offset);
                    // Subtracting 1 because the byte range end is inclusive; a Size of 0 would
                    // give a last byte before the first.
                    long lastByte = (long) (Request.Info.Offset + Request.Info.Size) - 1L;

                    ImmutableArray<HttpRequestHeader> headers = ImmutableArray<HttpRequestHeader>.Empty;
                    // The Authorization header is sent only when a value is present; otherwise the
                    // request has no headers.
                    if (Request.Info.AuthHeaderValue != null)
                    {
                        headers = new HttpRequestHeader[]
                        {
                            new HttpRequestHeader(new Text("Authorization"), Request.Info.AuthHeaderValue.Value)
                        }.AsImmutable();
                    }

                    // Issues one GET for the computed range with the chosen headers and a 15
                    // second timeout. The error callback throws, so any failure the response
                    // delegate reports through it leaves as PackageSourceStreamReadFailure and
                    // reaches Read's first handler.
                    _response = GetBufferedHttpStreamedResponse(new HttpRequestInfo(Request.Info.Address,
                            HttpRequestMethod.Get,
                            null,
                            new HttpRequestBytesRange(firstByte, lastByte), headers),
                        new Timeout(TimeSpan.FromSeconds(15.0)),
                        e =>
                        {
                            throw new PackageSourceStreamReadFailure(e);
                        });

                    // _response is assigned before this check and the status checks below, so if
                    // one of them throws, the next ExecuteRead skips the request and reads from
                    // the stored response.
                    Assert.IsNotNullFromDelegate(_response);

                    // These status checks run before the generic one, so 401 and 410 surface as
                    // key errors rather than as source failures that would trigger failover.
                    if (_response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new InvalidAppAuthKey(null);
                    }

                    if (_response.StatusCode == HttpStatusCode.Gone)
                    {
                        throw new ExpiredAppAuthKey(null);
                    }

                    // Any status outside IsStatusCodeOk, for example 404 or 500, becomes
                    // PackageSourceStreamReadFailure with no inner exception.
                    if (!IsStatusCodeOk(_response.StatusCode))
                    {
                        throw new PackageSourceStreamReadFailure(null);
                    }
                }

                // Body read errors are also mapped to PackageSourceStreamReadFailure for failover.
                return _response.BodyStream.Read(buffer, cancellationToken,
                    e =>
                    {
                        throw new PackageSourceStreamReadFailure(e);
                    });
            }

            /// <summary>
            /// Accepts 200 through 300 inclusive, which covers 206 Partial Content for ranged
            /// replies.
            /// </summary>
            private static bool IsStatusCodeOk(HttpStatusCode statusCode)
            {
                // Compares the enum values numerically: 206 falls inside the range, while 301 and
                // every higher code fall outside.
                return statusCode >= HttpStatusCode.OK && statusCode <= HttpStatusCode.MultipleChoices;
            }

            /// <summary>
            /// Same level-tagged logging as the factory's helpers, sent through the Log delegate
            /// this stream was given.
            /// </summary>
            private void LogTrace(string message, Exception exception = null)
            {
                Log(new LogMessage(message, LogMessageType.Trace, exception));
            }

            private void LogInfo(string message, Exception exception = null)
            {
                Log(new LogMessage(message, LogMessageType.Info, exception));
            }

            private void LogWarning(string message, Exception exception = null)
            {
                Log(new LogMessage(message, LogMessageType.Warning, exception));
            }

            private void LogError(string message, Exception exception = null)
            {
                Log(new LogMessage(message, LogMessageType.Error, exception));
            }
        }
    }
}
