/*
 * Buffers an HTTP response body in a 128MB ring so that reads are served from data a background
 * filler has already pulled from the source stream. Construction queues FillCircleBufferThread on
 * the thread pool. The filler reads chunks of up to 8MB from SourceStream into _readBuffer and
 * copies them into the ring with WriteToCircleBuffer. Read waits in
 * WaitForCircleBufferWrittenBytes and copies data out with ReadFromCircleBuffer. Both sides share
 * the ring indices under _circleBufferLock, and they also share the end-of-stream flag, the stored
 * filler exception and the disposal state.
 */
using System;
using System.Threading;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System.Collections.Generic;
using TalteNo.Core;

namespace TalteNo.Network
{
    public partial class GetBufferedHttpStreamedResponse
    {
        /// <summary>
        /// Each instance runs one background filler for its whole lifetime, and that filler starts
        /// in the constructor.
        /// </summary>
        private class BufferedHttpResponseBodyStream : IBufferedHttpResponseBodyStreamDisposable
        {
            /// <summary>
            /// Pause switch for the filler. It is cleared when free space falls below one read
            /// chunk, and it is set again only when free space exceeds
            /// CircleBufferWriteLeftBytesThreshold, so the filler waits for a large gap instead of
            /// resuming for every freed chunk.
            /// </summary>
            private bool _shouldFillCircleBuffer = true;

            /// <summary>
            /// Set by the filler when the source reports end of stream. After that, readers drain
            /// what is left and then get zero-length results.
            /// </summary>
            private bool _hasStreamEnded = false;

            /// <summary>
            /// Size of each source read. The filler reads only when at least this many bytes are
            /// free, so a whole chunk always fits in the ring.
            /// </summary>
            public const int ReadBufferCapacity = 8388608; // 8MB

            /// <summary>
            /// Staging buffer that only the filler thread touches, so it needs no lock.
            /// </summary>
            private byte[] _readBuffer = new byte[ReadBufferCapacity];


            public const int CircleBufferCapacity = 134217728; // 128MB

            /// <summary>
            /// Once the filler pauses for lack of space, it resumes only after more than this many
            /// bytes are free again.
            /// </summary>
            public const int CircleBufferWriteLeftBytesThreshold = 67108864; // 64MB

            private byte[] _circleBuffer = new byte[CircleBufferCapacity];

            /// <summary>
            /// Filler poll interval while it is paused or the ring is too full.
            /// </summary>
            public const int WaitForCircleBufferLeftBytesDurationMs = 100;

            /// <summary>
            /// Reader poll interval while the ring is empty and the source has not ended.
            /// </summary>
            public const int WaitForCircleBufferWrittenBytesDurationMs = 100;

            /// <summary>
            /// Position of the next byte to read; only ReadFromCircleBuffer moves it.
            /// </summary>
            private int _circleBufferStartIndex = 0;

            /// <summary>
            /// Position of the next byte to write; only WriteToCircleBuffer moves it. Equal indices
            /// mean the ring is empty.
            /// </summary>
            private int _circleBufferEndIndex = 0;

            /// <summary>
            /// Counts bytes that have been written but not yet read, and the caller must hold
            /// _circleBufferLock. Example with a capacity of 10: start 7 and end 3 give 10 - (7 -
            /// 3) = 6 bytes, at positions 7, 8, 9, 0, 1 and 2.
            /// </summary>
            private int NonThreadSafeCircleBufferLength
            {
                get
                {

                    if (_circleBufferEndIndex > _circleBufferStartIndex)
                    {
                        return _circleBufferEndIndex - _circleBufferStartIndex;
                    }
                    else
                    {
                        if (_circleBufferEndIndex < _circleBufferStartIndex)
                        {
                            return _circleBuffer.Length - (_circleBufferStartIndex - _circleBufferEndIndex);
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
            }

            /// <summary>
            /// Free space the writer may use. For an empty ring of 134217728 bytes this is
            /// 134217727.
            /// </summary>
            private int NonThreadSafeCircleBufferLeftBytes
            {
                get
                {
                    return _circleBuffer.Length - NonThreadSafeCircleBufferLength - 1; //*
                }
            }

            private object _circleBufferLock = new object();

            /// <summary>
            /// Locked snapshot of the unread byte count. Only the filler adds bytes, so for the
            /// reader this value is a lower bound after the lock is released.
            /// </summary>
            private int CircleBufferLength
            {
                get
                {
                    lock (_circleBufferLock)
                    {
                        return NonThreadSafeCircleBufferLength;
                    }
                }
            }

            /// <summary>
            /// Locked snapshot of free space. Only the reader frees space, so for the filler this
            /// value is a lower bound after the lock is released.
            /// </summary>
            private int CircleBufferLeftBytes
            {
                get
                {
                    lock (_circleBufferLock)
                    {
                        return NonThreadSafeCircleBufferLeftBytes;
                    }
                }
            }

            //*
            // circle buffer left space needs 1 byte reserved (because start index == end index always means that buffer is empty)

            //THREADING: Synchronized
            private void WriteToCircleBuffer(byte[] array, int length)
            {
                // Copies length bytes from the start of array to the end index and wraps to 0 at
                // the end of the ring. Example with a capacity of 10: end 7 and length 5 give a
                // first part of 3 (positions 7 to 9) and a second part of 2 (positions 0 and 1),
                // and end becomes 2. End 7 and length 3 take the wrap branch with a second part of
                // 0, and end becomes 0.
                lock (_circleBufferLock)
                {
                    // The filler checks free space against a full chunk before it reads, so this
                    // holds. A larger write would overwrite unread bytes.
                    Assert.IsTrue(NonThreadSafeCircleBufferLeftBytes >= length, "circleBufferHaveRequiredAmountOfLeftBytes");

                    if (_circleBufferEndIndex + length >= _circleBuffer.Length)
                    {
                        int firstPartLength = _circleBuffer.Length - _circleBufferEndIndex;
                        int secondPartLength = length - firstPartLength;

                        Array.Copy(array, 0, _circleBuffer, _circleBufferEndIndex,
                            firstPartLength);
                        Array.Copy(array, firstPartLength, _circleBuffer, 0,
                            secondPartLength);

                        _circleBufferEndIndex = secondPartLength;
                    }
                    else
                    {
                        Array.Copy(array, 0, _circleBuffer, _circleBufferEndIndex, length);
                        _circleBufferEndIndex += length;
                    }
                }
            }

            //THREADING: Synchronized
            private void ReadFromCircleBuffer(byte[] array, int offset, int length)
            {
                // Copies length bytes out from the start index and wraps to 0 at the end of the
                // ring. Example with a capacity of 10: start 8 and length 5 copy positions 8 and 9
                // and then 0 to 2, and start becomes 3.
                lock (_circleBufferLock)
                {
                    // ExecuteRead caps length at the count returned by
                    // WaitForCircleBufferWrittenBytes, which keeps this true.
                    Assert.IsTrue(NonThreadSafeCircleBufferLength >= length, "circleBufferHaveRequiredAmountOfWrittenBytes");
                    if (_circleBufferStartIndex + length < _circleBuffer.Length)
                    {
                        Array.Copy(_circleBuffer, _circleBufferStartIndex,
                            array, offset, length);
                        _circleBufferStartIndex += length;
                    }
                    else
                    {
                        int firstPartLength = _circleBuffer.Length - _circleBufferStartIndex;
                        int secondPartLength = length - firstPartLength;

                        Array.Copy(_circleBuffer, _circleBufferStartIndex,
                            array, offset,
                            firstPartLength);
                        Array.Copy(_circleBuffer, 0,
                            array, offset + firstPartLength,
                            secondPartLength);

                        _circleBufferStartIndex = secondPartLength;
                    }
                }
            }

            /// <summary>
            /// Holds the exception that stopped the filler. WaitForCircleBufferWrittenBytes
            /// rethrows it on every later read.
            /// </summary>
            private Exception _fillCircleBufferThreadException = null;

            //THREADING: RUN ONLY IN THREAD
            private void FillCircleBufferThread()
            {
                try
                {
                    // Runs until the source ends, this object is disposed, or an exception leaves
                    // the loop.
                    while (!_hasStreamEnded && !_disposalHandler.IsDisposed)
                    {
                        int circleBufferLeftBytes = CircleBufferLeftBytes;
                        // Reads only when a whole chunk fits and the filler is not paused.
                        if (circleBufferLeftBytes >= ReadBufferCapacity && _shouldFillCircleBuffer)
                        {
                            // Disposal may have happened since the loop check or during the last
                            // sleep.
                            if (!_disposalHandler.IsDisposed)
                            {
                                try
                                {
                                    // Reads with no cancellation token and a null
                                    // connection-failure handler. Any exception it throws ends the
                                    // filler and is stored for the reader.
                                    var readResult = SourceStream.Read(
                                        new Buffer<byte>(_readBuffer, new BufferOffset(0), new BufferLength(ReadBufferCapacity)),
                                        CancellationToken.None,
                                        null);

                                    if (readResult.IsEndOfStream)
                                    {
                                        _hasStreamEnded = true;
                                    }
                                    else
                                    {
                                        WriteToCircleBuffer(_readBuffer, (int)readResult.Length);
                                    }
                                }
                                catch (UsageOfDisposedObject exception)
                                {
                                    //program has been finished
                                    _fillCircleBufferThreadException = exception;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Example: with 6MB free the flag becomes false. With 40MB free it
                            // stays false. Once more than 64MB is free it becomes true, and the
                            // next pass reads again.
                            _shouldFillCircleBuffer = circleBufferLeftBytes > CircleBufferWriteLeftBytesThreshold;
                            Thread.Sleep(WaitForCircleBufferLeftBytesDurationMs);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The exception is stored instead of being lost on the pool thread, so the
                    // next Read raises it.
                    _fillCircleBufferThreadException = exception;
                }
            }

            private void Constructor()
            {
                // Buffering starts as soon as the object exists, before the first Read.
                ThreadPool.QueueUserWorkItem(_ => { FillCircleBufferThread(); });
            }

            private void DisposeManaged()
            {

            }

            private void DisposeUnmanaged()
            {

            }

            //THREADING: THREAD SAFE (called from Read)
            private int WaitForCircleBufferWrittenBytes(CancellationToken cancellationToken)
            {
                // Polls every 100ms until the ring holds data or the source has ended. Each pass
                // checks cancellation, disposal and a stored filler failure. It returns 0 only
                // when the stream has ended and the ring is empty.
                int circleBufferLength;
                bool hasStreamEnded;

                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _disposalHandler.ThrowIfDisposed();

                    if (_fillCircleBufferThreadException != null)
                    {
                        throw _fillCircleBufferThreadException;
                    }

                    // The flag is read before the length. The filler sets the flag only after its
                    // last write, so when the flag is seen as set, every written byte is already
                    // in the length read next.
                    hasStreamEnded = _hasStreamEnded;

                    circleBufferLength = CircleBufferLength;
                    if (circleBufferLength == 0 && !hasStreamEnded)
                    {
                        Thread.Sleep(WaitForCircleBufferWrittenBytesDurationMs);
                    }
                } while (circleBufferLength == 0 && !hasStreamEnded);
                return circleBufferLength;
            }

            private IHttpResponseBodyStream SourceStream { get; }

            private BytesCount ExecuteGetBufferedBytes()
            {
                return new BytesCount(CircleBufferLength);
            }

            /// <summary>
            /// Reports how many bytes can be read without waiting. Failures other than cancellation
            /// and FunctionFatalError are logged and wrapped in FunctionFatalError.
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
                    LogInfo("BufferedHttpResponseBodyStream::GetBufferedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError(
                        "BufferedHttpResponseBodyStream::GetBufferedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("BufferedHttpResponseBodyStream::GetBufferedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Returns as soon as any data is buffered, so it can return fewer bytes than
            /// requested. Example: with 3MB buffered, a 1MB buffer gets 1MB; with 1MB buffered, a
            /// 4MB buffer gets 1MB. Bytes are placed in buffer.Array starting at buffer.Offset.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var length = Math.Min(WaitForCircleBufferWrittenBytes(cancellationToken), (int)buffer.Length);
                ReadFromCircleBuffer(buffer.Array, (int)buffer.Offset, length);

                return new StreamReadResult(new StreamReadLength(length));
            }

            /// <summary>
            /// The disposal and argument checks run before the try, so their exceptions skip the
            /// logging and wrapping below. A stored filler exception comes through ExecuteRead and
            /// is handled here like any other exception.
            /// </summary>
            public StreamReadResult Read(Buffer<byte> buffer, CancellationToken cancellationToken,
                HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, "buffer");

                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (ConnectionFailure exception)
                {
                    // With no handler, the ConnectionFailure propagates. With a handler, its
                    // result becomes the read result, and a null result gives
                    // default(StreamReadResult).
                    if (onConnectionFailure == null)
                    {
                        throw;
                    }

                    var result = onConnectionFailure(exception);
                    if (result == null)
                    {
                        return default(StreamReadResult);
                    }

                    return (StreamReadResult)result;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("BufferedHttpResponseBodyStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("BufferedHttpResponseBodyStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("BufferedHttpResponseBodyStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            #region LogsAndRegion

            private GetHttpStreamedResponseDelegate GetHttpStreamedResponse { get; }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            #endregion

            /// <summary>
            /// The disposal handler is created before Constructor starts the filler, because the
            /// filler reads _disposalHandler.IsDisposed on its first pass.
            /// </summary>
            public BufferedHttpResponseBodyStream(IHttpResponseBodyStream sourceStream,
                GetHttpStreamedResponseDelegate getHttpStreamedResponse,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsNotNull(sourceStream, "sourceStream");
                Arg.IsNotNull(getHttpStreamedResponse, "getHttpStreamedResponse");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                SourceStream = sourceStream;

                GetHttpStreamedResponse = getHttpStreamedResponse;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            //~BufferedHttpResponseBodyStream() MUST ALWAYS BE INVOKED
            ~BufferedHttpResponseBodyStream()
            {
                // Finalizer path: attached objects are left alone, and the object is only marked
                // disposed, which also ends the filler loop.
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);

                GC.SuppressFinalize(this);
            }

            void Dispose(bool isDisposing)
            {
                // Makes disposal idempotent, so attached objects are disposed only once.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    // Attached objects are disposed in the order they were attached.
                    if (_attachedDisposables != null)
                    {
                        foreach (var disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Marked last, so the filler and Read see disposal only after attached objects
                // have been released.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Adds an object to be disposed together with this stream. The list is created on
            /// first use.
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

            private List<IDisposable> _attachedDisposables;
            /// <summary>
            /// Read by the filler thread and by every public call to detect disposal.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            /// <summary>
            /// Each helper wraps the message and optional exception in a LogMessage with a fixed
            /// level and passes it to the injected Log delegate.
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

            #region ClassName

            private const string ClassName = "BufferedHttpResponseBodyStream";

            #endregion
        }
    }
}
