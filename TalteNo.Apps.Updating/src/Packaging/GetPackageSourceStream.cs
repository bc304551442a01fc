/*
 * Presents a package source that is stored as consecutive parts as one readable byte stream,
 * starting at the requested offset. The public delegate returns a new PackageSourceStream for each
 * request, and no part is opened until the first Read. On each Read, the stream asks the
 * part-request delegate which part covers its current absolute position, opens that part with the
 * part-stream delegate, and reads from it. When a part reports end of stream, the stream disposes
 * it and moves on to the next part. The open part stream and the running position are the mutable
 * state shared between Read, GetBufferedBytes and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    // ReSharper disable once InconsistentNaming
    public class GetPackageSourceStream
    {
        /// <summary>
        /// Only constructs the stream object, so failures in locating or opening parts show up
        /// later, during Read, not here.
        /// </summary>
        private IPackageSourceStreamDisposable Execute(PackageSourceStreamRequest request)
        {
            return NewPackageSourceStream(request);
        }

        private PackageSourceStream NewPackageSourceStream(PackageSourceStreamRequest request)
        {
            // The part-request and part-stream delegates are handed to the unit so it can resolve
            // and open parts lazily as the position advances.
            return new PackageSourceStream(request, GetPackageSourcePartStream, GetPackageSourcePartStreamRequest, Log, BeginLogRegion, EndLogRegion);
        }

        public GetPackageSourceStream(GetPackageSourcePartStreamDelegate getPackageSourcePartStream, GetPackageSourcePartStreamRequestDelegate getPackageSourcePartStreamRequest, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPackageSourcePartStream);
            Assert.IsNotNull(getPackageSourcePartStreamRequest);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetPackageSourcePartStream = getPackageSourcePartStream;
            GetPackageSourcePartStreamRequest = getPackageSourcePartStreamRequest;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The same pattern applies here: cancellation is logged and rethrown, FunctionFatalError
        /// passes through unchanged, and everything else is logged and wrapped.
        /// </summary>
        private IPackageSourceStreamDisposable DelegateExecute(PackageSourceStreamRequest request)
        {
            Arg.IsValid(request, nameof(request));

            try
            {
                return Execute(request);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageSourceStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageSourceStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageSourceStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetPackageSourceStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This registration needs the part-stream and part-request delegates to be registered
            // too, for example by GetPackageSourcePartStreamRequest.RegisterInContainer.
            builder.Register<GetPackageSourceStreamDelegate>(context => new GetPackageSourceStream(
                context.Resolve<GetPackageSourcePartStreamDelegate>(),
                context.Resolve<GetPackageSourcePartStreamRequestDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        //
        // Parameters and properties
        //

        public GetPackageSourcePartStreamDelegate GetPackageSourcePartStream { get; }

        public GetPackageSourcePartStreamRequestDelegate GetPackageSourcePartStreamRequest { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        //
        // Logging methods
        //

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

        //
        // Unit of work.
        //

        private class PackageSourceStream : IDisposable, IPackageSourceStreamDisposable
        {
            /// <summary>
            /// Arguments are checked with Arg, so bad input surfaces as argument validation at
            /// construction time.
            /// </summary>
            public PackageSourceStream(PackageSourceStreamRequest request, GetPackageSourcePartStreamDelegate getPackageSourcePartStream, GetPackageSourcePartStreamRequestDelegate getPackageSourcePartStreamRequest, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(request, nameof(request));
                Arg.IsNotNull(getPackageSourcePartStream, nameof(getPackageSourcePartStream));
                Arg.IsNotNull(getPackageSourcePartStreamRequest, nameof(getPackageSourcePartStreamRequest));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Request = request;
                GetPackageSourcePartStream = getPackageSourcePartStream;
                GetPackageSourcePartStreamRequest = getPackageSourcePartStreamRequest;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                // The disposal handler is created before Constructor runs, because Dispose, Read
                // and GetBufferedBytes all consult it.
                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            ~PackageSourceStream()
            {
                // A false argument means that only DisposeUnmanaged runs from the finalizer, so
                // the part stream and attached objects are not touched on the finalizer thread.
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Repeated calls are no-ops once the object is marked disposed. On explicit disposal,
            /// the open part stream is disposed first, then the attached disposables in the order
            /// they were added, then unmanaged cleanup runs, and only then is the object marked
            /// disposed.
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
            /// The list is created on first use. Nothing here checks for duplicates, so an object
            /// attached twice is disposed twice.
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
            /// Holds the part stream currently being read. It is null before the first read and
            /// between parts, which makes the next ExecuteRead resolve a part.
            /// </summary>
            private IPackageSourcePartStreamDisposable _currentStream;
            /// <summary>
            /// Holds the absolute byte position within the whole source, not within the current
            /// part. It is fed to the part-request delegate to choose the next part.
            /// </summary>
            private long _currentPosition;
            private List<IDisposable> _attachedDisposables;
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "PackageSourceStream";

            private void Constructor()
            {
                // Reading begins at the request's offset rather than at zero, so the first part
                // lookup may land in the middle of any part.
                _currentPosition = Request.Offset;
            }

            private void DisposeManaged()
            {
                _currentStream?.Dispose();
            }

            private void DisposeUnmanaged()
            {
            }

            private BytesCount ExecuteGetBufferedBytes()
            {
                // Reports zero when no part is open.
                return _currentStream?.GetBufferedBytes() ?? new BytesCount(0L);
            }

            /// <summary>
            /// Suppose the parts are 100 and 50 bytes long and the offset is 120. The first call
            /// asks for position 120, gets part 1 at in-part offset 20, and reads from it. Once 30
            /// bytes have been read, the position is 150. The part then reports end, so it is
            /// disposed and the method calls itself. That lookup for 150 yields null, and
            /// EndOfStream is returned. Each part that ends immediately adds one level of
            /// recursion.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                if (_currentStream == null)
                {
                    var request = GetPackageSourcePartStreamRequest(new PackageSourceStreamContext(Request.Info, new BytesCount(_currentPosition)));
                    if (request == null)
                    {
                        return StreamReadResult.EndOfStream;
                    }

                    _currentStream = GetPackageSourcePartStream(request.Value);
                    // The delegate must return a stream. A null result fails this assertion
                    // instead of causing a null dereference on the next line.
                    Assert.IsNotNullFromDelegate(_currentStream);
                }

                // Null handlers make part-level read and auth-key failures propagate as
                // exceptions, so they reach this stream's Read, where the caller's handlers are
                // applied.
                StreamReadResult result = _currentStream.Read(buffer, cancellationToken, null, null, null);
                if (result.IsEndOfStream)
                {
                    _currentStream.Dispose();
                    // The field is cleared before recursing so the nested call looks up and opens
                    // the next part instead of rereading the finished one.
                    _currentStream = null;

                    return ExecuteRead(buffer, cancellationToken);
                }

                // The position moves forward only for reads that returned data. An end-of-stream
                // result never advances it.
                _currentPosition += result.Length;

                return result;
            }

            //
            // Parameters and properties
            //

            private GetPackageSourcePartStreamDelegate GetPackageSourcePartStream { get; }

            private GetPackageSourcePartStreamRequestDelegate GetPackageSourcePartStreamRequest { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            private PackageSourceStreamRequest Request { get; }

            //
            // IPackageSourceStreamDisposable implementation.
            //

            public StreamReadResult Read(Buffer<byte> buffer, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<PackageSourceStreamReadFailure> onPackageSourceStreamReadFailure, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                // Any call after disposal throws before touching the part stream.
                _disposalHandler.ThrowIfDisposed();

                Arg.IsValid(buffer, nameof(buffer));

                // For each of the three failure types, a supplied handler's return value becomes
                // the result: null maps to default(StreamReadResult), and anything else is cast.
                // Without a handler, the exception is rethrown. Exceptions thrown inside a catch
                // clause are not caught by sibling clauses, so these rethrows, and a failed cast,
                // escape unwrapped.
                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (PackageSourceStreamReadFailure e)
                {
                    if (onPackageSourceStreamReadFailure == null)
                    {
                        throw;
                    }

                    object result = onPackageSourceStreamReadFailure(e);
                    return result == null ? default(StreamReadResult) : (StreamReadResult)result;
                }
                catch (InvalidAppAuthKey e)
                {
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }

                    object result = onInvalidAppAuthKey(e);
                    return result == null ? default(StreamReadResult) : (StreamReadResult)result;
                }
                catch (ExpiredAppAuthKey e)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    object result = onExpiredAppAuthKey(e);
                    return result == null ? default(StreamReadResult) : (StreamReadResult)result;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("PackageSourceStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageSourceStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageSourceStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            public BytesCount GetBufferedBytes()
            {
                // This follows the same disposal check and exception pattern as Read, but offers
                // no failure handlers.
                _disposalHandler.ThrowIfDisposed();

                try
                {
                    return ExecuteGetBufferedBytes();
                }
                catch (OperationCanceledException)
                {
                    LogInfo("PackageSourceStream::GetBufferedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageSourceStream::GetBufferedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageSourceStream::GetBufferedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            //
            // Logging.
            //

            private void LogTrace(string message, Exception exception = null)
            {
                Log(new LogMessage(message, LogMessageType.Trace, exception));
            }

            private void LogInfo(string message, Exception exception = null)
            {
                // The logging helpers send a LogMessage at the given level to the injected Log
                // delegate. They are used only for the wrapper messages above.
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
