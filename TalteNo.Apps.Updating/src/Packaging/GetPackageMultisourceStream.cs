/*
 * Builds a package read stream that draws bytes from a list of package sources and moves to the
 * next source whenever one fails, and exposes its construction as an Autofac-registered delegate.
 * GetDelegate hands out DelegateExecute, which validates the request and creates a
 * PackageMultisourceStream holding the same source-stream factory and log delegates. Each Read
 * opens a source stream on demand at the current byte position, counts the bytes it returns, and
 * on a PackageSourceStreamReadFailure disposes it and opens the next source in round-robin order
 * at that same position. Cancellation is logged and rethrown, FunctionFatalError is logged and
 * rethrown, and any other exception is logged and wrapped in FunctionFatalError.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// Holds the four delegates shared by every stream it creates; the instance is reached through
    /// the delegate returned by GetDelegate.
    /// </summary>
    public class GetPackageMultisourceStream
    {
        private IPackageMultisourceStreamDisposable Execute(PackageMultisourceStreamRequest request)
        {
            return NewPackageMultisourceStream(request);
        }

        public GetPackageSourceStreamDelegate GetPackageSourceStream { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        private PackageMultisourceStream NewPackageMultisourceStream(PackageMultisourceStreamRequest request)
        {
            return new PackageMultisourceStream(request, GetPackageSourceStream, Log, BeginLogRegion, EndLogRegion);
        }

        /// <summary>
        /// Every delegate is required; a null one fails here rather than later inside a stream
        /// read.
        /// </summary>
        public GetPackageMultisourceStream(GetPackageSourceStreamDelegate getPackageSourceStream,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPackageSourceStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetPackageSourceStream = getPackageSourceStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The exception order matters: cancellation and FunctionFatalError pass through unchanged,
        /// so an error that is already wrapped is not wrapped a second time, while anything else
        /// becomes a FunctionFatalError with the original as its cause.
        /// </summary>
        private IPackageMultisourceStreamDisposable DelegateExecute(PackageMultisourceStreamRequest request)
        {
            Arg.IsValid(request, "request");

            try
            {
                return Execute(request);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageMultisourceStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageMultisourceStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageMultisourceStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetPackageMultisourceStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The factory runs on each resolve of GetPackageMultisourceStreamDelegate, resolving the
        /// four dependencies from the same context, so the container must already provide all of
        /// them.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetPackageMultisourceStreamDelegate>(context =>
                new GetPackageMultisourceStream(
                    context.Resolve<GetPackageSourceStreamDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper sends one LogMessage of a fixed severity through the injected Log delegate.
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
        /// Reads one byte range across several interchangeable sources, keeping a single position
        /// so that a new source continues where the failed one stopped.
        /// </summary>
        private class PackageMultisourceStream : IPackageMultisourceStreamDisposable
        {
            /// <summary>
            /// Source currently being read; null before the first read and after a failed source
            /// has been dropped.
            /// </summary>
            private IPackageSourceStreamDisposable _currentStream;

            /// <summary>
            /// Absolute byte position in the package, starting at Request.Offset and advanced by
            /// each successful read.
            /// </summary>
            private long _currentPosition;

            /// <summary>
            /// Starts at -1 so the first GetNextSourceStreamIndex call yields 0.
            /// </summary>
            private int _currentSourceIndex = -1;

            /// <summary>
            /// Created lazily by AttachDisposable and disposed together with the stream.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Records disposal so Dispose runs once and public calls after disposal throw.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "PackageMultisourceStream";

            private PackageMultisourceStreamRequest Request { get; }

            private GetPackageSourceStreamDelegate GetPackageSourceStream { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            public PackageMultisourceStream(PackageMultisourceStreamRequest request,
                GetPackageSourceStreamDelegate getPackageSourceStream,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(request, "request");
                Arg.IsNotNull(getPackageSourceStream, "getPackageSourceStream");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                Request = request;
                GetPackageSourceStream = getPackageSourceStream;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            ~PackageMultisourceStream()
            {
                Dispose(false);
            }

            private void Constructor()
            {
                // Sets the starting position; for example, an offset of 100 makes the first source
                // stream open at byte 100.
                _currentPosition = (long) Request.Offset;
            }

            private void DisposeManaged()
            {
                _currentStream?.Dispose();
            }

            private void DisposeUnmanaged()
            {

            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The handler check makes repeat calls do nothing. Managed objects, the current source
            /// stream and then the attached disposables in attach order, are released only on an
            /// explicit Dispose, not from the finalizer.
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
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// The disposable is released when this stream is disposed, which ties its lifetime to
            /// the stream's.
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
            /// Auth-key exceptions are handled before the general catch, so they are never wrapped.
            /// Without a handler they are rethrown; with one, its returned object is cast to
            /// StreamReadResult, and a null return gives a default result.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer,
                CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
                HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, "buffer");

                try
                {
                    return ExecuteRead(buffer, cancellationToken);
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
                    LogInfo("PackageMultisourceStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageMultisourceStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageMultisourceStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Returns zero when no source stream is open; otherwise it asks the open source.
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
                    LogInfo("PackageMultisourceStream::GetBufferedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageMultisourceStream::GetBufferedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageMultisourceStream::GetBufferedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            private BytesCount ExecuteGetBufferedBytes()
            {
                if (_currentStream == null)
                {
                    return new BytesCount(0);
                }

                return _currentStream.GetBufferedBytes();
            }

            /// <summary>
            /// Loops until a source returns a non-null result. A null result keeps the current
            /// stream and reads from it again, while a PackageSourceStreamReadFailure drops the
            /// stream so the next pass opens the following source. Cancellation is checked at the
            /// top of every pass.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer,
                CancellationToken cancellationToken)
            {
                StreamReadResult? result;

                do
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        if (_currentStream == null)
                        {
                            _currentStream = GetNextSourceStream();
                        }

                        result =
                            _currentStream.Read(buffer, cancellationToken, null, null, null);
                        if (result != null)
                        {
                            // Only counted bytes move the position, which is where a replacement
                            // source starts. For example, offset 100 plus a 50-byte read gives
                            // 150, so after a failure the next source opens at byte 150.
                            _currentPosition += (int) result.Value.Length;
                        }
                    }
                    catch (PackageSourceStreamReadFailure exception)
                    {
                        // The failed stream is disposed before it is cleared, so it is released
                        // even though it is not reused.
                        LogWarning("Failed to read from package source. Switching to next stream.", exception);
                        _currentStream?.Dispose();
                        _currentStream = null;
                        result = null;
                    }
                } while (result == null);

                return result.Value;
            }

            private IPackageSourceStreamDisposable GetNextSourceStream()
            {
                // Pairs the next source in rotation with the current position, so each replacement
                // stream resumes rather than restarting from Request.Offset.
                AppRemotePackageSourceInfo sourceInfo = Request.SourcesInfo[GetNextSourceStreamIndex()];
                var streamRequest = new PackageSourceStreamRequest(sourceInfo, new BytesCount(_currentPosition));

                IPackageSourceStreamDisposable packageSourceStream =
                    GetPackageSourceStream(streamRequest);

                // A null stream from the delegate is treated as a broken contract.
                Assert.IsNotNullFromDelegate(packageSourceStream);

                return packageSourceStream;
            }

            /// <summary>
            /// Advances round-robin and wraps to 0 past the last source. With three sources,
            /// successive calls give 0, 1, 2, 0, 1, and so on, so a failing set of sources is
            /// retried in the same order.
            /// </summary>
            private int GetNextSourceStreamIndex()
            {
                _currentSourceIndex++;
                Assert.IsTrue(_currentSourceIndex >= 0, "isCurrentResourceIndexEqualOrMoreThan0");

                if (_currentSourceIndex >= Request.SourcesInfo.Length)
                {
                    _currentSourceIndex = 0;
                }

                return _currentSourceIndex;
            }

            /// <summary>
            /// Same logging helpers as the outer class, kept separate because the stream holds its
            /// own copy of the Log delegate.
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
