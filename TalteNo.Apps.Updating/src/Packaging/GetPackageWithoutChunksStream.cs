/*
 * Wraps a multisource package stream in a plain readable stream and hands that capability out as a
 * delegate registered in an Autofac container. RegisterInContainer resolves four delegates, builds
 * the function object, and registers DelegateExecute as the GetPackageWithoutChunksStreamDelegate.
 * Each call validates the sources and size, then creates a nested PackageWithoutChunksStream whose
 * constructor opens the underlying multisource stream at once. Reads pass through to that stream
 * while counting bytes for the reported position. The wrapper owns the inner stream and any
 * attached disposables, and Read, GetCurrentPosition, GetBufferedBytes and DelegateExecute log
 * cancellation and wrap unexpected exceptions in FunctionFatalError.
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
    /// Holds the dependencies needed to create package streams; its properties are get-only and set
    /// once in the constructor, so one instance can serve any number of delegate calls.
    /// </summary>
    public class GetPackageWithoutChunksStream
    {
        /// <summary>
        /// Core work without validation or error handling: size becomes the new stream's Length,
        /// and the inner stream is opened inside the nested constructor.
        /// </summary>
        private IPackageStreamDisposable Execute(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            BytesCount size)
        {
            return NewPackageWithoutChunksStream(size, sourcesInfo);
        }
        
        public GetPackageMultisourceStreamDelegate GetPackageMultisourceStream { get; }
        
        public LogDelegate Log { get; }
        
        public BeginLogRegionDelegate BeginLogRegion { get; }
        
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Hands this object's delegates to the nested stream so it can open its source and log on
        /// its own, independent of this instance.
        /// </summary>
        private PackageWithoutChunksStream NewPackageWithoutChunksStream(BytesCount length,
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo) => new PackageWithoutChunksStream(
            length, sourcesInfo, GetPackageMultisourceStream, Log, BeginLogRegion,
            EndLogRegion);

        /// <summary>
        /// All four delegates are asserted non-null here, which is why the log helpers and the
        /// factory call them without checks.
        /// </summary>
        public GetPackageWithoutChunksStream(GetPackageMultisourceStreamDelegate getPackageMultisourceStream,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getPackageMultisourceStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            GetPackageMultisourceStream = getPackageMultisourceStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// This is the method exposed as the delegate; the Arg checks run before the try, so their
        /// exceptions reach the caller as they are rather than being wrapped.
        /// </summary>
        private IPackageStreamDisposable DelegateExecute(ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            BytesCount size)
        {
            Arg.IsValid(sourcesInfo, "sourcesInfo");
            Arg.IsValid(size, "size");
            // Catch order matters: cancellation is logged and rethrown untouched, an existing
            // FunctionFatalError is rethrown to avoid double wrapping, and anything else is logged
            // with its details and wrapped once.
            try
            {
                return Execute(sourcesInfo, size);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPackageWithoutChunksStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPackageWithoutChunksStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPackageWithoutChunksStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, which keeps it alive as long as the
        /// delegate is referenced.
        /// </summary>
        public GetPackageWithoutChunksStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory lambda whose result type is the delegate; each time the container
        /// runs it, a new function object is built from freshly resolved dependencies.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register((context) =>
            {
                GetPackageWithoutChunksStream function = new GetPackageWithoutChunksStream(
                    context.Resolve<GetPackageMultisourceStreamDelegate>(),
                    context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>());
                return function.GetDelegate();
            });
        }
        
        /// <summary>
        /// Each log helper packs the message and optional exception into a LogMessage with a fixed
        /// severity and passes it to the injected Log delegate.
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
        /// Stream returned to callers; it forwards reads to one multisource stream opened at
        /// construction and tracks how many bytes it has delivered.
        /// </summary>
        private class PackageWithoutChunksStream : IDisposable, IPackageStreamDisposable
        {
            /// <summary>
            /// Created in Constructor and set to null on disposal; this wrapper owns it and
            /// disposes it.
            /// </summary>
            private IPackageMultisourceStreamDisposable _stream;

            /// <summary>
            /// Running total of bytes returned by Read since the stream was opened; it starts at
            /// zero when the inner stream is requested.
            /// </summary>
            private long _currentPosition;

            /// <summary>
            /// Created lazily by the first AttachDisposable call, so null simply means nothing was
            /// attached.
            /// </summary>
            private List<IDisposable> _attachedDisposables;
            
            private readonly ObjectDisposalHandler _disposalHandler;
            
            /// <summary>
            /// Requests the inner stream for all sources with a BytesCount of zero; it relies on
            /// SourcesInfo and GetPackageMultisourceStream, so it must run after they are assigned.
            /// </summary>
            private void Constructor()
            {
                _currentPosition = 0;

                _stream = GetPackageMultisourceStream(new PackageMultisourceStreamRequest(SourcesInfo, new BytesCount(0L)));
            }

            /// <summary>
            /// The null-conditional call tolerates an inner stream that was never created, and
            /// clearing the field drops the reference once it is disposed.
            /// </summary>
            private void DisposeManaged()
            {
                _stream?.Dispose();
                _stream = null;
            }
            
            private void DisposeUnmanaged()
            {
            }

            private const string ClassName = "PackageWithoutChunksStream";

            /// <summary>
            /// Reports zero when there is no inner stream instead of dereferencing null.
            /// </summary>
            private BytesCount ExecuteGetBufferedBytes()
            {
                return _stream == null ? new BytesCount(0L) : _stream.GetBufferedBytes();
            }

            /// <summary>
            /// Passes null for both auth-key handlers so those exceptions rise to the outer Read,
            /// where the caller's handlers apply. The position grows by each result's length: reads
            /// returning 4096 and then 1000 bytes leave it at 5096.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                StreamReadResult result = _stream.Read(buffer, cancellationToken, null, null);
                _currentPosition += (int) result.Length;
                return result;
            }

            private BytesCount ExecuteGetCurrentPosition()
            {
                return new BytesCount(_currentPosition);
            }
            
            private GetPackageMultisourceStreamDelegate GetPackageMultisourceStream { get; }
            
            private LogDelegate Log { get; }
            
            private BeginLogRegionDelegate BeginLogRegion { get; }
            
            private EndLogRegionDelegate EndLogRegion { get; }
            
            public BytesCount Length { get; }
            
            private ImmutableArray<AppRemotePackageSourceInfo> SourcesInfo { get; }

            /// <summary>
            /// The disposal check and buffer validation sit outside the try, so those failures are
            /// neither logged nor wrapped.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer, CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
                HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, "buffer");
                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (InvalidAppAuthKey e)
                {
                    // With no handler, the original auth exception is rethrown to the caller; the
                    // later catch clauses of the same try do not see it, so it is not wrapped.
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }

                    // A null handler result becomes a default StreamReadResult; anything else must
                    // be a boxed StreamReadResult, or the cast throws outside this try. Handler
                    // results never advance the position.
                    object tmp = onInvalidAppAuthKey(e);
                    if (tmp == null)
                    {
                        return default;
                    }
                    return (StreamReadResult) tmp;
                }
                catch (ExpiredAppAuthKey e)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    // Same contract as the invalid-key case: null yields a default result, and any
                    // other value is cast to StreamReadResult.
                    object tmp = onExpiredAppAuthKey(e);
                    if (tmp == null)
                    {
                        return default;
                    }
                    return (StreamReadResult) tmp;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("PackageWithoutChunksStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageWithoutChunksStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageWithoutChunksStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Reports the bytes delivered so far as counted in ExecuteRead, not a position queried
            /// from the inner stream.
            /// </summary>
            public BytesCount GetCurrentPosition()
            {
                _disposalHandler.ThrowIfDisposed();
                try
                {
                    return ExecuteGetCurrentPosition();
                }
                catch (OperationCanceledException)
                {
                    LogInfo("PackageWithoutChunksStream::GetCurrentPosition has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageWithoutChunksStream::GetCurrentPosition failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageWithoutChunksStream::GetCurrentPosition finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Forwards to the inner stream and applies the same logging and wrapping rules as
            /// Read.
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
                    LogInfo("PackageWithoutChunksStream::GetBufferedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("PackageWithoutChunksStream::GetBufferedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("PackageWithoutChunksStream::GetBufferedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Arguments are validated and assigned, and the disposal handler is created, before
            /// Constructor runs, because opening the inner stream needs the delegates and sources.
            /// </summary>
            public PackageWithoutChunksStream(BytesCount length, ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
                GetPackageMultisourceStreamDelegate getPackageMultisourceStream, LogDelegate log,
                BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(length, "length");
                Arg.IsValid(sourcesInfo, "sourcesInfo");
                Arg.IsNotNull(getPackageMultisourceStream, "getPackageMultisourceStream");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");
                Length = length;
                SourcesInfo = sourcesInfo;
                GetPackageMultisourceStream = getPackageMultisourceStream;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;
                _disposalHandler = new ObjectDisposalHandler(this);
                Constructor();
            }

            /// <summary>
            /// The finalizer passes false, so only the unmanaged step runs and the object is marked
            /// disposed; managed members are left alone.
            /// </summary>
            ~PackageWithoutChunksStream()
            {
                Dispose(false);
            }

            /// <summary>
            /// Suppressing finalization after a full dispose avoids a redundant finalizer pass.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The early return makes repeated Dispose calls no-ops. Managed cleanup runs only when
            /// isDisposing is true, since during finalization the referenced objects may already
            /// have been finalized.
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
                    // Attached objects are disposed in the order they were added, after the inner
                    // stream, and only if any were attached.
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
            /// Ties other objects' lifetimes to this stream. The same object added twice is stored
            /// twice and disposed twice.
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
            /// Same helpers as the outer class, bound to this stream's own Log delegate.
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
