/*
 * Turns an encrypted, compressed Pack1 source into a stream of plain bytes, decrypting and
 * decompressing in one pass as the caller reads. GetPack1FileStream is resolved from the container
 * as a delegate, and each call checks its arguments and builds a Pack1FileStream. That object
 * chains the source, a Stream adapter, an AES CryptoStream and a GZip or XZ decoder, so each Read
 * pulls bytes back through the whole chain. Errors are logged and wrapped in FunctionFatalError,
 * except cancellations and auth-key errors, which the caller's handlers can take. Disposal
 * releases the chain and then any attached objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autofac;
using System.IO.Compression;
using TalteNo.Apps.Remote;
using SharpCompress.Compressors.Xz;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    /// <summary>
    /// A function that returns a stream from package source stream by decrypting and decompressing package at the same time. It doesn't support seek or setting or getting a position.
    /// </summary>
    public class GetPack1FileStream
    {
        /// <summary>
        /// Implements a <see cref="Stream"/> to a <see cref="IPack1FileSourceStream"/> adapter.
        /// It doesn't support seek or setting or getting a position.
        /// </summary>
        private class Pack1FileStreamAdapter : Stream
        {
            /// <summary>
            /// The adapter keeps no buffer of its own, so every Read goes straight to this source.
            /// </summary>
            private readonly IPack1FileSourceStream _sourceStream;

            /// <summary>
            /// This is a public field rather than a Read argument because CryptoStream and the
            /// decoders call plain Stream.Read, which carries no token. ExecuteRead sets it before
            /// each read, so source reads follow the current call's token.
            /// </summary>
            public CancellationToken ReadCancellationToken;

            public Pack1FileStreamAdapter(IPack1FileSourceStream sourceStream)
            {
                _sourceStream = sourceStream;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Wraps the caller's array segment in a Buffer and fills it from the source. The
                // returned Length is the number of bytes filled, and 0 tells CryptoStream that the
                // encrypted data has ended. Both auth-key handlers are passed as null, because
                // Pack1FileStream.Read catches those errors itself.
                return
                    (int)
                        _sourceStream.Read(new TalteNo.Core.IO.Buffer<byte>(buffer, new BufferOffset(offset),
                            new BufferLength(count)), ReadCancellationToken, null, null).Length;
            }

            public override long Length
            {
                // The chain only reads forward, so Length, Seek, SetLength, Write and both
                // Position accessors throw if any consumer tries them.
                get { throw new UnpredictedCondition("Get Length shouldn't be called."); }
            }

            /// <summary>
            /// Left empty because nothing is ever written through this adapter.
            /// </summary>
            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new UnpredictedCondition("Seek shouldn't be called.");
            }

            public override void SetLength(long value)
            {
                throw new UnpredictedCondition("SetLength shouldn't be called.");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new UnpredictedCondition("Write shouldn't be called.");
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Position
            {
                get { throw new UnpredictedCondition("Get Position shouldn't be called."); }
                set { throw new UnpredictedCondition("Set Position shouldn't be called."); }
            }
        }

        /// <summary>
        /// A read-only wrapper around <see cref="CryptoStream"/> that tracks how many bytes
        /// have been read, so that <see cref="Stream.Position"/> can be queried.
        /// </summary>
        private class CryptoStreamWrapper : Stream
        {
            /// <summary>
            /// Decrypted bytes reach the XZ decoder only through this CryptoStream.
            /// </summary>
            private readonly CryptoStream _cryptoStream;
            /// <summary>
            /// Running total of the bytes returned by Read. It starts at zero and only grows: reads
            /// that return 4096 and then 100 leave it at 4196.
            /// </summary>
            private long _position;
           
            public CryptoStreamWrapper(CryptoStream cryptoStream)
            {
                _cryptoStream = cryptoStream;
                _position = 0;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // CryptoStream may return fewer bytes than requested, and 0 at the end of the
                // data, so only the count actually returned is added.
                int bytesRead = _cryptoStream.Read(buffer, offset, count);

                _position += bytesRead;

                return bytesRead;
            }

            public override long Length
            {
                get { return _cryptoStream.Length; }
            }

            public override void Flush()
            {
                throw new UnpredictedCondition("Flush shouldn't be called.");
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new UnpredictedCondition("Seek shouldn't be called.");
            }

            public override void SetLength(long value)
            {
                throw new UnpredictedCondition("SetLength shouldn't be called.");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new UnpredictedCondition("Write shouldn't be called.");
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Position
            {
                // Equals the offset into the decrypted data, because reading always starts at its
                // beginning and never seeks.
                get { return _position; }
                set { throw new UnpredictedCondition("Set Position shouldn't be called."); }
            }
        }

        /// <summary>
        /// Owns the read chain for one Pack1 source: the constructor builds it, Read drives it, and
        /// Dispose releases it together with any attached objects. Each instance can be read once,
        /// front to back.
        /// </summary>
        private class Pack1FileStream : IPackageFileStreamDisposable
        {
            /// <summary>
            /// Held apart from _compressionStream so that disposal can absorb a
            /// CryptographicException from this layer on its own.
            /// </summary>
            private CryptoStream _cryptoStream;

            /// <summary>
            /// Kept so that ExecuteRead can hand each call's token to the source reads made inside
            /// the decoder.
            /// </summary>
            private Pack1FileStreamAdapter _pack1FileStreamAdapter;

            private Stream _compressionStream;

            /// <summary>
            /// Null until the first AttachDisposable call. The objects are disposed after the
            /// chain, in the order they were attached.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Makes repeated Dispose calls return early, and lets Read throw once the object has
            /// been disposed.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "Pack1FileStream";

            /// <summary>
            /// Runs only after the public constructor has stored every property, because it reads
            /// Encryption, Password, CompressionMethod and SourceStream. Building the chain here
            /// means a bad IV or compression value fails when the object is created, before any
            /// byte is read.
            /// </summary>
            private void Constructor()
            {
                Assert.IsNotNull(Encryption.Aes);

                // The IV is stored in Base64. AES needs exactly 16 decoded bytes, and the IV
                // setter throws CryptographicException for any other size.
                byte[] initializationVector = Convert.FromBase64String((string) Encryption.Aes.Value.InitializationVector);

                byte[] hashedPassword;

                using (SHA256 sha256 = SHA256.Create())
                {
                    Assert.IsNotNull(sha256);

                    // The key is the SHA-256 digest of the password's ASCII bytes, so it is always
                    // 32 bytes (AES-256): a 3-character password gives 3 input bytes and a 32-byte
                    // key. Encoding.ASCII turns each non-ASCII character into '?' before hashing.
                    hashedPassword = sha256.ComputeHash(Encoding.ASCII.GetBytes((string) Password));
                }

                // Mode and padding keep the provider's defaults, CBC with PKCS7, so the package
                // must have been encrypted the same way.
                var aesCryptoServiceProvider =
                    new AesCryptoServiceProvider
                    {
                        IV = initializationVector,
                        Key = hashedPassword
                    };

                // The decryptor pairs with CryptoStreamMode.Read below: ciphertext is pulled from
                // the adapter and plaintext comes out.
                ICryptoTransform cryptoTransform = aesCryptoServiceProvider.CreateDecryptor(aesCryptoServiceProvider.Key,
                    aesCryptoServiceProvider.IV);

                // Order of the chain: the decoder reads from the CryptoStream, the CryptoStream
                // reads from this adapter, and the adapter reads from the source.
                _pack1FileStreamAdapter = new Pack1FileStreamAdapter(SourceStream);

                _cryptoStream = new CryptoStream(_pack1FileStreamAdapter, cryptoTransform,
                    CryptoStreamMode.Read);

                // Any compression value other than Gzip or Lzma2 fails construction, so a
                // Pack1FileStream always has a non-null _compressionStream. The Lzma2 case is
                // decoded as an XZ container.
                switch (CompressionMethod)
                {
                    case AppRemotePack1CompressionMethod.Gzip:
                        _compressionStream = new GZipStream(_cryptoStream, CompressionMode.Decompress);
                        break;
                    case AppRemotePack1CompressionMethod.Lzma2:
                        // The XZ decoder gets the wrapper, so the stream it reads reports a
                        // Position equal to the decrypted bytes consumed. GZip reads the
                        // CryptoStream directly.
                        _compressionStream = new XZStream(new CryptoStreamWrapper(_cryptoStream));
                        break;
                    default:
                        throw new UnpredictedCondition(
                            $"Unsupported compression: {CompressionMethod}");
                }
            }

            /// <summary>
            /// Disposes the decryption layer first, then the decoder that reads from it.
            /// </summary>
            private void DisposeManaged()
            {
                Assert.IsNotNull(_cryptoStream);
                Assert.IsNotNull(_compressionStream);

                try
                {
                    _cryptoStream.Dispose();
                }
                catch (CryptographicException)
                {
                    /* Disposing the CryptoStream may throw when the final block could not be
                     * completed (for example when the stream wasn't read to the end).
                     * The exception is ignored so that the compression stream is disposed as well.
                     */
                }

                // Reached whether or not disposing the CryptoStream threw a CryptographicException
                // above.
                _compressionStream.Dispose();
            }

            private void DisposeUnmanaged()
            {
            }

            /// <summary>
            /// Fills the caller's segment with decoded bytes. The count comes from the decoder and
            /// may be smaller than buffer.Length; 0 means the package data has ended.
            /// </summary>
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                Assert.IsNotNull(_compressionStream);

                // Must be set before the read, because the source reads happen inside the
                // decoder's Read call.
                _pack1FileStreamAdapter.ReadCancellationToken = cancellationToken;

                return new StreamReadResult(new StreamReadLength(
                    _compressionStream.Read(buffer.Array, (int)buffer.Offset, (int)buffer.Length)));
            }

            private LogDelegate Log { get; }

            private BeginLogRegionDelegate BeginLogRegion { get; }

            private EndLogRegionDelegate EndLogRegion { get; }

            private IPack1FileSourceStream SourceStream { get; }

            private AppRemotePack1Encryption Encryption { get; }

            private AppRemotePack1CompressionMethod CompressionMethod { get; }

            private AppRemotePack1UnpackPassword Password { get; }

            /// <summary>
            /// Throws if the object is disposed, checks the buffer, then reads through the chain.
            /// An InvalidAppAuthKey or ExpiredAppAuthKey raised anywhere in the chain goes to the
            /// matching handler when one is given; otherwise it is rethrown unchanged.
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

                    object result = onInvalidAppAuthKey(exception);
                    // A null handler result becomes an empty default StreamReadResult. Any other
                    // result is cast to StreamReadResult and returned as the read's outcome.
                    if (result == null)
                    {
                        return default(StreamReadResult);
                    }
                    return (StreamReadResult)result;
                }
                catch (ExpiredAppAuthKey exception)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }

                    object result = onExpiredAppAuthKey(exception);
                    if (result == null)
                    {
                        return default(StreamReadResult);
                    }
                    return (StreamReadResult)result;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is logged as info and rethrown as it is, so callers can still
                    // catch OperationCanceledException.
                    LogInfo("Pack1FileStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    // The error was already wrapped by a deeper function, so it is logged and
                    // rethrown rather than wrapped again.
                    LogError("Pack1FileStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    // Every other exception, such as a CryptographicException from a wrong key or
                    // a decoder error on corrupt data, is logged with its details and wrapped in
                    // FunctionFatalError.
                    LogError("Pack1FileStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            public Pack1FileStream(IPack1FileSourceStream sourceStream, AppRemotePack1Encryption encryption,
                AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password, LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsNotNull(sourceStream, nameof(sourceStream));
                Arg.IsValid(encryption, nameof(encryption));
                Arg.IsValid(password, nameof(password));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                SourceStream = sourceStream;
                Encryption = encryption;
                CompressionMethod = compressionMethod;
                Password = password;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                // Runs last, once all properties and the disposal handler are in place.
                Constructor();
            }

            /// <summary>
            /// Runs only if Dispose was never called. Passing false leaves the managed streams
            /// alone, so only the unmanaged step and the disposed mark run.
            /// </summary>
            ~Pack1FileStream()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                // After an explicit dispose the finalizer has nothing left to do, so it is
                // suppressed.
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Second and later calls return here, so this path disposes the chain at most
                // once.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    // Attached objects are released after the read chain, in the order they were
                    // attached.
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
            /// Duplicates are not filtered, so an object attached twice is disposed twice when this
            /// stream is disposed.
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

        /// <summary>
        /// Executes the function.
        /// </summary>
        /// <param name="sourceStream">Pack1 file stream.</param>
        /// <param name="encryption">Pack1 encryption.</param>
        /// <param name="compressionMethod">Pack1 compression method.</param>
        /// <param name="password">Pack1 password.</param>
        /// <returns>Decrypted and decompressed stream.</returns>
        private IPackageFileStreamDisposable Execute(IPack1FileSourceStream sourceStream,
            AppRemotePack1Encryption encryption,
            AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            return NewPack1FileStream(sourceStream, encryption, compressionMethod, password);
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        private Pack1FileStream NewPack1FileStream(IPack1FileSourceStream sourceStream,
            AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            // Passes this function's log delegates to the stream, so its messages go to the same
            // log.
            return new Pack1FileStream(sourceStream, encryption, compressionMethod, password, Log, BeginLogRegion, EndLogRegion);
        }

        public GetPack1FileStream(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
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
        /// The delegate's entry point. It checks the arguments and builds the stream, using the
        /// same catch order as Pack1FileStream.Read: cancellations and already-wrapped errors pass
        /// through, and any other failure, such as a malformed IV or an unsupported compression
        /// value, becomes FunctionFatalError.
        /// </summary>
        private IPackageFileStreamDisposable DelegateExecute(IPack1FileSourceStream sourceStream,
            AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            Arg.IsNotNull(sourceStream, nameof(sourceStream));
            Arg.IsValid(encryption, nameof(encryption));
            Arg.IsValid(password, nameof(password));
            
            try
            {
                return Execute(sourceStream, encryption, compressionMethod, password);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPack1FileStream has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1FileStream failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPack1FileStream finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so the log delegates captured at
        /// construction travel with it.
        /// </summary>
        public GetPack1FileStreamDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory that builds a new instance from the resolved log delegates and
            // exposes only its delegate.
            builder.Register(context =>
            {
                return new GetPack1FileStream(context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).
                    GetDelegate();
            });
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage of one
        /// fixed severity.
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
