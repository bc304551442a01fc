/*
 * Exposes a remote package as a readable stream that downloads it in fixed-size chunks and checks
 * each chunk against an expected xxHash, downloading a chunk again when its hash does not match.
 * The outer class holds the injected delegates and registers in Autofac a delegate that builds a
 * new inner stream on each call. The inner stream keeps one chunk in memory: Read copies bytes out
 * of that buffer and calls FillChunkBuffer whenever it has been used up. Those calls share the
 * current chunk index, the buffer cursor and length, and one open multisource stream, which is
 * reused from chunk to chunk until a hash mismatch discards it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPackageWithChunksStream
    {
        /// <summary>
        /// One stream over the whole package, served one verified chunk at a time; it owns its
        /// current source stream and any disposables attached to it.
        /// </summary>
        private class PackageWithChunksStream : IDisposable, IPackageStreamDisposable
        {
            /// <summary>
            /// -1 means no chunk has been loaded yet; Read and GetCurrentPosition both test for it.
            /// </summary>
            private int _currentChunkIndex = -1;
            /// <summary>
            /// Stays open across chunks so the next chunk is read sequentially from where the last
            /// one ended; it is set to null after a mismatch or on dispose.
            /// </summary>
            private IPackageMultisourceStreamDisposable _currentStream;
            private byte[] _chunkBuffer;
            /// <summary>
            /// Bytes of valid data in _chunkBuffer; _chunkBufferIndex is how many of them Read has
            /// already handed out, and equality of the two means the buffer is used up.
            /// </summary>
            private int _chunkBufferLength;
            private int _chunkBufferIndex;
            private int _lastChunkBufferLength;

            private List<IDisposable> _attachedDisposables;

            private readonly ObjectDisposalHandler _disposalHandler;

            /// <summary>
            /// Both cursors start at 0, so they are equal and the first Read calls FillChunkBuffer.
            /// </summary>
            private void Constructor()
            {
                // Every chunk except the last fills the whole buffer, so one allocation of the
                // chunk size serves all chunks.
                _chunkBuffer = new byte[(int) ChunksInfo.Size.Value];
                _chunkBufferIndex = 0;
                _chunkBufferLength = 0;
                // The last chunk holds what is left after the full chunks, computed in long before
                // narrowing; e.g. Length 2500, Size 1000 and 3 hashes gives 2500 - 2*1000 = 500.
                _lastChunkBufferLength = (int) ((long) Length - (long) (ChunksInfo.Hashes.Length - 1)*(long) ChunksInfo.Size);
            }

            private void DisposeManaged()
            {
                _currentStream?.Dispose();
                _currentStream = null;
            }

            private void DisposeUnmanaged()
            {
            }

            private const string ClassName = "PackageWithChunksStream";

            /// <summary>
            /// Moves to the next chunk and loops until its bytes hash to the expected value,
            /// leaving the cursor at the start of the verified chunk; exceptions from the source or
            /// the end-of-stream check leave the loop.
            /// </summary>
            private void FillChunkBuffer(CancellationToken cancellationToken)
            {
                // Precondition: the previous chunk must be fully consumed, otherwise its unread
                // bytes would be overwritten.
                Assert.IsTrue(_chunkBufferIndex == _chunkBufferLength, "isChunkBufferFullyUsed");

                _currentChunkIndex++;
                var isCurrentChunkDownloaded = false;

                while (!isCurrentChunkDownloaded)
                {
                    // A stream is opened only when none is held: on the first chunk, or after a
                    // mismatch discarded it; the offset index*Size makes a retry start at the
                    // first byte of this chunk.
                    if (_currentStream == null)
                    {
                        _currentStream = GetPackageMultisourceStream(new PackageMultisourceStreamRequest(SourcesInfo,
                            new BytesCount(_currentChunkIndex*(long)ChunksInfo.Size)));
                    }

                    var readChunkBufferLength = 0;
                    var isLastChunk = _currentChunkIndex == ChunksInfo.Hashes.Length - 1;

                    _chunkBufferLength = isLastChunk
                        ? _lastChunkBufferLength
                        : (int) ChunksInfo.Size.Value;

                    // A single Read may return fewer bytes than asked, so reading repeats at the
                    // next offset until the chunk is complete.
                    while (readChunkBufferLength < _chunkBufferLength)
                    {
                        var length = _chunkBufferLength - readChunkBufferLength;

                        var readResult = _currentStream.Read(new Buffer<byte>(_chunkBuffer, new BufferOffset(readChunkBufferLength),
                            new BufferLength(length)), cancellationToken, null, null);

                        // A source that ends early cannot produce this chunk; the exception
                        // reaches Read, which wraps it in FunctionFatalError.
                        if (readResult.IsEndOfStream)
                        {
                            throw new System.IO.EndOfStreamException("Source stream ended before chunk " +
                                                                     _currentChunkIndex + " was fully read.");
                        }

                        readChunkBufferLength += (int) readResult.Length;
                    }

                    Assert.IsTrue(readChunkBufferLength == _chunkBufferLength, "doesLengthEqualChunkBufferLength");

                    var hash = GetBufferxxHash(
                        new Buffer<byte>(_chunkBuffer, new BufferOffset(0), new BufferLength(_chunkBufferLength)),
                        new xxHashSeed(42));

                    // Comparison is against the hash stored for this chunk index, so chunk order
                    // and the Hashes array must match.
                    isCurrentChunkDownloaded = hash.Equals(ChunksInfo.Hashes[_currentChunkIndex]);

                    if (!isCurrentChunkDownloaded)
                    {
                        LogWarning("Invalid chunk hash. Expected " + ChunksInfo.Hashes[_currentChunkIndex].BytesAsString +
                                   " but got " + hash.BytesAsString + ". Redownloading...");
                        // Dropping the stream makes the next loop pass reopen it at this chunk's
                        // offset and read the chunk again.
                        _currentStream?.Dispose();
                        _currentStream = null;
                    }
                }

                // Resetting only after success means Read starts copying from the first byte of
                // the verified chunk.
                _chunkBufferIndex = 0;
            }

            private BytesCount ExecuteGetBufferedBytes()
            {
                // With no open stream, such as before the first read or after dispose, nothing is
                // buffered.
                if (_currentStream == null)
                {
                    return new BytesCount(0);
                }

                return _currentStream.GetBufferedBytes();
            }

            /// <summary>
            /// Fills the caller's buffer across chunk boundaries; e.g. from the start with Size
            /// 1000 and a 1500-byte request, it loads chunk 0, copies 1000, loads chunk 1, copies
            /// 500 and leaves _chunkBufferIndex at 500.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                int readBytesLength = 0;

                while (readBytesLength < (int) buffer.Length)
                {
                    if (_chunkBufferIndex == _chunkBufferLength)
                    {
                        // An exhausted buffer on the last chunk is the end of the package, so the
                        // loop stops with whatever was copied; with no hashes at all, -1 already
                        // equals Hashes.Length - 1.
                        if (_currentChunkIndex == ChunksInfo.Hashes.Length - 1)
                        {
                            break;
                        }

                        FillChunkBuffer(cancellationToken);
                    }

                    int readDestinationIndex = (int) buffer.Offset + readBytesLength;
                    int readBytesToReadLength = (int) buffer.Length - readBytesLength;
                    int copyBytesLength = _chunkBufferLength - _chunkBufferIndex;
                    // Copies the smaller of what the chunk still holds and what the caller still
                    // wants.
                    copyBytesLength = Math.Min(copyBytesLength, readBytesToReadLength);

                    Array.Copy(_chunkBuffer, _chunkBufferIndex, buffer.Array, readDestinationIndex,
                        copyBytesLength);

                    _chunkBufferIndex += copyBytesLength;
                    readBytesLength += copyBytesLength;
                }

                // End of stream is reported only when nothing was copied, which also happens for a
                // zero-length request; a short non-zero read is returned as a normal result.
                if (readBytesLength == 0)
                    return StreamReadResult.EndOfStream;
                return new StreamReadResult(new StreamReadLength(readBytesLength));
            }

            /// <summary>
            /// The position is the start of the current chunk plus the cursor inside it; e.g. chunk
            /// 1 with cursor 500 and Size 1000 gives 1500.
            /// </summary>
            private BytesCount ExecuteGetCurrentPosition()
            {
                if (_currentChunkIndex == -1)
                {
                    return new BytesCount(0);
                }

                return new BytesCount(_currentChunkIndex * ChunksInfo.Size.Value + _chunkBufferIndex);
            }

            /// <summary>
            /// Either auth handler may be null, in which case that exception is rethrown unchanged.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer,
                CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
                HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, nameof(buffer));

                StreamReadResult result;

                try
                {
                    result = ExecuteRead(buffer, cancellationToken);
                }
                catch (InvalidAppAuthKey e)
                {
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }

                    var handledResult = onInvalidAppAuthKey(e);

                    // A handler returning null makes Read return the default StreamReadResult
                    // rather than its converted value.
                    if (handledResult == null)
                    {
                        result = default(StreamReadResult);
                    }
                    else
                    {
                        result = (StreamReadResult) handledResult;
                    }
                }
                catch (ExpiredAppAuthKey e)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    var handledResult = onExpiredAppAuthKey(e);

                    if (handledResult == null)
                    {
                        result = default(StreamReadResult);
                    }
                    else
                    {
                        result = (StreamReadResult) handledResult;
                    }
                }
                catch (OperationCanceledException)
                {
                    LogInfo(ClassName + "::" + nameof(Read) + " has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError(ClassName + "::" + nameof(Read) + " failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError(ClassName + "::" + nameof(Read) + " finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }

                return result;
            }

            /// <summary>
            /// Uses the same log-and-wrap exception scheme as Read.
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
                    LogInfo(ClassName + "::" + nameof(GetCurrentPosition) + " has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError(ClassName + "::" + nameof(GetCurrentPosition) + " failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError(ClassName + "::" + nameof(GetCurrentPosition) + " finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Uses the same log-and-wrap exception scheme as Read.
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
                    LogInfo(ClassName + "::" + nameof(GetBufferedBytes) + " has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError(ClassName + "::" + nameof(GetBufferedBytes) + " failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError(ClassName + "::" + nameof(GetBufferedBytes) + " finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            private GetBufferxxHashDelegate GetBufferxxHash { get; }

            private GetPackageMultisourceStreamDelegate GetPackageMultisourceStream { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            public BytesCount Length { get; }

            private ImmutableArray<AppRemotePackageSourceInfo> SourcesInfo { get; }

            private AppRemotePackageChunksInfo ChunksInfo { get; }

            /// <summary>
            /// All arguments are checked before any field is set, so a failed check leaves no
            /// half-built object that needs disposal.
            /// </summary>
            public PackageWithChunksStream(BytesCount length,
                ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
                AppRemotePackageChunksInfo chunksInfo,
                GetBufferxxHashDelegate getBufferxxHash,
                GetPackageMultisourceStreamDelegate getPackageMultisourceStream,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(length, nameof(length));
                Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
                Arg.IsValid(chunksInfo, nameof(chunksInfo));
                Arg.IsNotNull(getBufferxxHash, nameof(getBufferxxHash));
                Arg.IsNotNull(getPackageMultisourceStream, nameof(getPackageMultisourceStream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Length = length;
                SourcesInfo = sourcesInfo;
                ChunksInfo = chunksInfo;
                GetBufferxxHash = getBufferxxHash;
                GetPackageMultisourceStream = getPackageMultisourceStream;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            /// <summary>
            /// Runs only when Dispose was not called; it passes false, so the source stream and
            /// attached disposables are not touched from the finalizer.
            /// </summary>
            ~PackageWithChunksStream()
            {
                Dispose(false);
            }


            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The disposed flag makes a second call return at once; the current stream is disposed
            /// before the attached disposables, which go in the order they were added.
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
                        foreach (var attachedDisposable in _attachedDisposables)
                        {
                            attachedDisposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Lets a caller hand over an object whose lifetime should end with this stream; the
            /// list is created on first use.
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

        #region Refactorable private methods

        /// <summary>
        /// Only builds the stream; opening the source is deferred to the first Read.
        /// </summary>
        private IPackageStreamDisposable Execute(
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo chunksInfo,
            BytesCount size)
        {
            return NewPackageWithChunksStream(size, sourcesInfo, chunksInfo);
        }

        #endregion

        #region Dependencies

        public GetBufferxxHashDelegate GetBufferxxHash { get; }

        public GetPackageMultisourceStreamDelegate GetPackageMultisourceStream { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Passes this instance's injected delegates through, so every stream it builds shares the
        /// same hashing, source and logging functions.
        /// </summary>
        private PackageWithChunksStream NewPackageWithChunksStream(BytesCount length,
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo chunksInfo)
        {
            return new PackageWithChunksStream(length, sourcesInfo, chunksInfo, GetBufferxxHash,
                GetPackageMultisourceStream, Log, BeginLogRegion, EndLogRegion);
        }

        /// <summary>
        /// Unlike the inner stream, dependencies are checked with Assert rather than Arg.
        /// </summary>
        public GetPackageWithChunksStream(
            GetBufferxxHashDelegate getBufferxxHash,
            GetPackageMultisourceStreamDelegate getPackageMultisourceStream,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getBufferxxHash);
            Assert.IsNotNull(getPackageMultisourceStream);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetBufferxxHash = getBufferxxHash;
            GetPackageMultisourceStream = getPackageMultisourceStream;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        #endregion

        #region Functional delegate

        /// <summary>
        /// Validates the request and applies the same log-and-wrap exception scheme as the stream
        /// methods, so building a stream fails only with cancellation or FunctionFatalError.
        /// </summary>
        private IPackageStreamDisposable DelegateExecute(
            ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
            AppRemotePackageChunksInfo chunksInfo,
            BytesCount size)
        {
            Arg.IsValid(sourcesInfo, nameof(sourcesInfo));
            Arg.IsValid(chunksInfo, nameof(chunksInfo));
            Arg.IsValid(size, nameof(size));

            try
            {
                return Execute(sourcesInfo, chunksInfo, size);
            }
            catch (OperationCanceledException)
            {
                LogInfo(nameof(GetPackageWithChunksStream) + " has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError(nameof(GetPackageWithChunksStream) +
                         " failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError(nameof(GetPackageWithChunksStream) + " finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate keeps this instance alive, since it is bound to DelegateExecute.
        /// </summary>
        public GetPackageWithChunksStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers only the delegate, not the class; with Autofac's default lifetime each resolve
        /// builds a new instance from the five resolved dependencies.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GetPackageWithChunksStream(context.Resolve<GetBufferxxHashDelegate>(),
                    context.Resolve<GetPackageMultisourceStreamDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        #endregion

        #region Logging methods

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

        #endregion
    }
}
