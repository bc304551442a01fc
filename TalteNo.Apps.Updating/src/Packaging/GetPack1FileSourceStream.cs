/*
 * Gives read access to one fixed byte region of a shared package stream. Execute checks that
 * startPos plus length fits inside the package stream and moves the stream to startPos. It then
 * returns a Pack1FileSourceStream that reads forward from there, counting down the bytes still
 * allowed. The region stream keeps no position of its own: it reads from wherever the package
 * stream currently is, so nothing else may move that stream between its reads. DelegateExecute and
 * Read both turn caller-supplied handlers into return values and wrap unexpected failures in
 * FunctionFatalError.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System.Threading;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPack1FileSourceStream
    {
        /// <summary>
        /// A forward-only view that stops after Length bytes. It does not own the package stream,
        /// and disposing it disposes only the objects attached to it.
        /// </summary>
        private class Pack1FileSourceStream : IPack1FileSourceStreamDisposable
        {
            /// <summary>
            /// Bytes of the region not yet returned. It starts at Length, drops by each read's
            /// actual count and is never expected to go below zero.
            /// </summary>
            private long _bytesLeft;
            /// <summary>
            /// Created on the first AttachDisposable call, so a stream with no attachments
            /// allocates no list.
            /// </summary>
            private List<IDisposable> _attachedDisposables;
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "Pack1FileSourceStream";

            /// <summary>
            /// Must run after Length has been assigned, which is why the public constructor calls
            /// it last.
            /// </summary>
            private void Constructor()
            {
                _bytesLeft = Length;
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            /// <summary>
            /// Caps each request at the bytes left, so a read can never return data past the end of
            /// the region. Example with Length 100 and a 64-byte buffer: the first call asks for 64
            /// and leaves 36. The second asks for 36 and leaves 0. The third returns EndOfStream
            /// without touching the package stream.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                Assert.IsTrue(_bytesLeft >= 0, "bytesLeftEqualOrMoreThan0");

                // End of the region is reported here, not by the package stream, because the
                // region usually ends before the package stream does.
                if (_bytesLeft == 0)
                {
                    return StreamReadResult.EndOfStream;
                }

                // Example: with 10 bytes left and a 4096-byte buffer this gives 10, so the buffer
                // length handed to PackageStream.Read is cut down to 10.
                var bytesToReadCount = new BufferLength((int)Math.Min(_bytesLeft, (int)buffer.Length));
                var readResult = PackageStream.Read(buffer.ModifyLength(bytesToReadCount), cancellationToken, null, null);
                // Execute has already checked that the region lies inside the package stream.
                // While bytes are left, the package stream is therefore expected to still have
                // data, and hitting its end here is treated as a broken invariant.
                Assert.IsFalse(readResult.IsEndOfStream, "isEndOfStream");

                // A read may return fewer bytes than requested, so the count is reduced by the
                // amount actually read. If 30 of 36 bytes come back, 6 remain for the next call.
                _bytesLeft -= (int)readResult.Length;
                return readResult;
            }

            private MovePackageStreamPosDelegate MovePackageStreamPos { get; }
            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }
            public BytesCount Length { get; }
            private IPackageStream PackageStream { get; }

            /// <summary>
            /// Calls on a disposed stream are refused before any argument check. An auth-key error
            /// becomes the handler's value when a handler is given; other failures are logged and
            /// either rethrown or wrapped.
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
                catch (InvalidAppAuthKey exception)
                {
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }

                    // The handler's result is read as a nullable StreamReadResult. A null result
                    // gives default(StreamReadResult) instead of failing the cast.
                    var ret = (StreamReadResult?)onInvalidAppAuthKey(exception);

                    if (ret == null)
                    {
                        return default(StreamReadResult);
                    }

                    return ret.Value;
                }
                catch (ExpiredAppAuthKey exception)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    var ret = (StreamReadResult?)onExpiredAppAuthKey(exception);

                    if (ret == null)
                    {
                        return default(StreamReadResult);
                    }

                    return ret.Value;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Pack1FileSourceStream::Read has been cancelled.");

                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("Pack1FileSourceStream::Read failed due to other function failure.");

                    throw;
                }
                catch (Exception exception)
                {
                    // Unexpected errors are logged once here and wrapped, so higher levels see
                    // FunctionFatalError and only log that another function failed.
                    LogError("Pack1FileSourceStream::Read finished with fatal error.", exception);

                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Takes the package stream and the shared delegates from the factory. The stream must
            /// already sit at the region's start, because no move is made here.
            /// </summary>
            public Pack1FileSourceStream(
                BytesCount length,
                IPackageStream packageStream,
                MovePackageStreamPosDelegate movePackageStreamPos,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion
            )
            {
                Arg.IsValid(length, "length");

                Arg.IsNotNull(packageStream, "packageStream");
                Arg.IsNotNull(movePackageStreamPos, "movePackageStreamPos");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                Length = length;

                PackageStream = packageStream;
                MovePackageStreamPos = movePackageStreamPos;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                // Runs last, so that _bytesLeft is set from the Length assigned above.
                Constructor();
            }

            /// <summary>
            /// The finalizer path passes false, so attached objects are not touched from the
            /// finalizer thread; only the unmanaged step runs.
            /// </summary>
            ~Pack1FileSourceStream()
            {
                Dispose(false);
            }

            /// <summary>
            /// Suppresses finalization after an explicit dispose, so the finalizer does not run the
            /// disposal a second time.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Makes disposal idempotent: a second call, from Dispose or the finalizer, returns
                // before anything is disposed again.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        // Attached objects are disposed in the order they were attached. An object
                        // attached twice is disposed twice.
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Marked only after all the steps above, so a later Read call fails in
                // ThrowIfDisposed.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Ownership of the object passes to this stream, and it is disposed by a later Dispose
            /// call on this stream.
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

        public MovePackageStreamPosDelegate MovePackageStreamPos { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each new region stream gets this factory's delegates, so it logs through the same sink
        /// as the factory.
        /// </summary>
        private Pack1FileSourceStream NewPack1FileSourceStream(BytesCount length, IPackageStream packageStream)
        {
            return new Pack1FileSourceStream(length, packageStream, MovePackageStreamPos, Log, BeginLogRegion, EndLogRegion);
        }

        public GetPack1FileSourceStream(MovePackageStreamPosDelegate movePackageStreamPos, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(movePackageStreamPos);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            MovePackageStreamPos = movePackageStreamPos;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Checks the range first, then moves the package stream, and only then creates the region
        /// stream. The returned stream's first read therefore starts exactly at startPos.
        /// </summary>
        private IPack1FileSourceStreamDisposable Execute(IPackageStream packageStream, BytesCount startPos, BytesCount length, CancellationToken cancellationToken)
        {
            // The region may end exactly at the end of the stream. With a stream length of 1000,
            // startPos 800 and length 200 is accepted, while startPos 900 and length 200 gives
            // 1100 and is rejected.
            if (startPos + length > packageStream.Length)
            {
                throw new PackageFileSourceStreamOutOfRange(packageStream.GetCurrentPosition(), packageStream.Length, startPos, length);
            }

            // The handler passed fourth throws PackageFileSourceStreamOutOfRange with the stream's
            // current position, the stream's length, startPos and length. A failed move therefore
            // reaches callers as the same error type as a failed range check.
            MovePackageStreamPos(packageStream, startPos, cancellationToken, e =>
            {
                throw new PackageFileSourceStreamOutOfRange(packageStream.GetCurrentPosition(), packageStream.Length, startPos, length);
            }, null, null);

            return NewPack1FileSourceStream(length, packageStream);
        }
        
        /// <summary>
        /// Both range errors from Execute, from the explicit check or from the move handler, arrive
        /// at the first catch. There a supplied handler's result is returned in place of a new
        /// stream.
        /// </summary>
        private IPack1FileSourceStreamDisposable DelegateExecute(IPackageStream packageStream, BytesCount startPos, BytesCount length, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<PackageFileSourceStreamOutOfRange> onPackageFileSourceStreamOutOfRange, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsNotNull(packageStream, "packageStream");
            Arg.IsValid(startPos, "startPos");
            Arg.IsValid(length, "length");

            try
            {
                return Execute(packageStream, startPos, length, cancellationToken);
            }
            catch (PackageFileSourceStreamOutOfRange exception)
            {
                // Without a handler the exception is rethrown unwrapped. A rethrow from a catch
                // clause skips the later clauses of this try, so it is never turned into a
                // FunctionFatalError.
                if (onPackageFileSourceStreamOutOfRange == null)
                {
                    throw;
                }

                return (IPack1FileSourceStreamDisposable)onPackageFileSourceStreamOutOfRange(exception);
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                return (IPack1FileSourceStreamDisposable)onInvalidAppAuthKey(exception);
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                return (IPack1FileSourceStreamDisposable)onExpiredAppAuthKey(exception);
            }
            catch (OperationCanceledException)
            {
                // Cancellation can come from MovePackageStreamPos, which receives the token. It is
                // logged at info level and rethrown unchanged.
                LogInfo("GetPack1FileSourceStream has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1FileSourceStream failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPack1FileSourceStream finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetPack1FileSourceStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the bound delegate, so callers such as GetPack1FileC resolve
            // GetPack1FileSourceStreamDelegate with its MovePackageStreamPos dependency already
            // bound.
            builder.Register(context => new GetPack1FileSourceStream(context.Resolve<MovePackageStreamPosDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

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
