/*
 * Turns a downloaded package stream into a reader that hands out the expected files from a zip
 * archive one at a time. GetZip holds injected delegates and exposes DelegateExecute as a
 * GetZipDelegate, which builds a Zip for each stream. Zip wraps the package stream in a
 * forward-only ZipFileStream and feeds it to SharpZipLib's ZipInputStream with the unpack
 * password. Each GetNextFile call disposes the file handed out before it, then advances to the
 * next archive entry listed in FilesInfo. Cancellations and FunctionFatalError are logged and
 * rethrown, and any other exception is logged and wrapped in FunctionFatalError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Autofac;
using ICSharpCode.SharpZipLib.Zip;
using TalteNo.Api.Models;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetZip
    {
        /// <summary>
        /// Reads one package. Zip owns both streams and the file currently handed out, and
        /// disposing it releases all of them.
        /// </summary>
        private class Zip : IDisposable, IPackageDisposable, IPackage, IBaseDisposable
        {
            private const string ClassName = "Zip";

            private ZipInputStream _zipInputStream;
            private ZipFileStream _zipFileStream;
            /// <summary>
            /// The file returned by the latest GetNextFile call. Zip keeps ownership and disposes
            /// it on the next call or in Dispose, so callers must finish with a file before asking
            /// for the next one.
            /// </summary>
            private IPackageFileDisposable _lastFile;

            /// <summary>
            /// Created lazily by AttachDisposable. On Dispose(true) the entries are disposed in the
            /// order they were attached, after the zip streams.
            /// </summary>
            private List<IDisposable> _attachedDisposables;
            private readonly ObjectDisposalHandler _disposalHandler;

            /// <summary>
            /// Must run after Stream and UnpackInfo are assigned, because it reads both, which is
            /// why the constructor calls it last.
            /// </summary>
            private void Constructor()
            {
                _zipFileStream = new ZipFileStream(Stream);
                _zipInputStream = new ZipInputStream(_zipFileStream)
                {
                    Password = (string) UnpackInfo.Password
                };
            }

            private void DisposeManaged()
            {
                Assert.IsNotNull(_zipInputStream);
                Assert.IsNotNull(_zipFileStream);

                // The current file is disposed before the streams because GetZipFile was given
                // _zipInputStream, so the file reads through it.
                _lastFile?.Dispose();

                _zipInputStream.Dispose();
                _zipFileStream.Dispose();
            }

            private void DisposeUnmanaged()
            {
            }

            private BytesCount ExecuteGetProcessedBytes()
            {
                // Adds the package stream's position to its buffered byte count. For example,
                // position 1000 and 200 buffered bytes report 1200.
                return Stream.GetCurrentPosition() + Stream.GetBufferedBytes();
            }

            private IPackageFileDisposable ExecuteGetNextFile(CancellationToken cancellationToken)
            {
                Assert.IsNotNull(_zipInputStream);

                // The previous file shares _zipInputStream, and GetNextEntry moves that stream
                // past it, so it is closed before advancing.
                if (_lastFile != null)
                {
                    _lastFile.Dispose();
                    _lastFile = null;
                }

                // Directory entries and files missing from FilesInfo are skipped. For entries
                // "a/", "a/x.txt" (not listed) and "a/y.txt" (listed), the first two are passed
                // over and y is returned. Reaching the end of the archive returns null.
                while (_lastFile == null)
                {
                    ZipEntry entry = _zipInputStream.GetNextEntry();

                    if (entry == null)
                    {
                        return null;
                    }

                    Assert.IsNotNull(entry.Name);

                    // Trailing slashes and backslashes are trimmed, so an entry named "data/"
                    // becomes "data" before matching.
                    AppPath path = new AppPath(entry.Name.TrimEnd('\\', '/'));

                    if (entry.IsFile)
                    {
                        // Matching compares the string forms with ==, which is an exact ordinal
                        // comparison. If FilesInfo holds duplicate paths, the first match is used.
                        AppRemotePackageFileInfo? filesInfo = FilesInfo.FirstOrNull(x => (string) x.Path == (string) path);

                        if (filesInfo.HasValue)
                        {
                            _lastFile = GetZipFile(filesInfo.Value, _zipInputStream);
                            Assert.IsNotNullFromDelegate(_lastFile);
                        }
                    }
                }

                return _lastFile;
            }

            private GetZipFileDelegate GetZipFile { get; }
            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }

            public BytesCount TotalBytes { get; }
            private ImmutableArray<AppRemotePackageFileInfo> FilesInfo { get; }
            private AppRemoteZipUnpackInfo UnpackInfo { get; }
            private IPackageStream Stream { get; }

            /// <summary>
            /// Throws if the zip is already disposed. Auth-key exceptions go to the optional
            /// handlers. When a handler is null, the exception is rethrown unchanged.
            /// </summary>
            public IPackageFileDisposable GetNextFile(CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                _disposalHandler.ThrowIfDisposed();

                try
                {
                    return ExecuteGetNextFile(cancellationToken);
                }
                catch (InvalidAppAuthKey exception)
                {
                    // The handler's result is cast to IPackageFileDisposable and returned in place
                    // of a file. A null result looks to the caller the same as the end of the
                    // archive.
                    if (onInvalidAppAuthKey != null)
                    {
                        var result = onInvalidAppAuthKey(exception);

                        if (result == null)
                        {
                            return null;
                        }

                        return (IPackageFileDisposable) result;
                    }

                    throw;
                }
                catch (ExpiredAppAuthKey exception)
                {
                    if (onExpiredAppAuthKey != null)
                    {
                        var result = onExpiredAppAuthKey(exception);

                        if (result == null)
                        {
                            return null;
                        }

                        return (IPackageFileDisposable) result;
                    }

                    throw;
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Zip::GetNextFile has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("Zip::GetNextFile failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("Zip::GetNextFile finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Uses the same disposal check and the same log-and-wrap scheme as GetNextFile.
            /// </summary>
            public BytesCount GetProcessedBytes()
            {
                _disposalHandler.ThrowIfDisposed();

                try
                {
                    return ExecuteGetProcessedBytes();
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Zip::GetProcessedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("Zip::GetProcessedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("Zip::GetProcessedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// Each argument is validated before anything is stored. The disposal handler exists
            /// before Constructor opens the streams.
            /// </summary>
            public Zip(BytesCount totalBytes, ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemoteZipUnpackInfo unpackInfo, IPackageStream stream, GetZipFileDelegate getZipFile, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(totalBytes, "totalBytes");
                Arg.IsValid(filesInfo, "filesInfo");
                Arg.IsValid(unpackInfo, "unpackInfo");
                Arg.IsNotNull(stream, "stream");
                Arg.IsNotNull(getZipFile, "getZipFile");
                Arg.IsNotNull(log, "log");
                Arg.IsNotNull(beginLogRegion, "beginLogRegion");
                Arg.IsNotNull(endLogRegion, "endLogRegion");

                TotalBytes = totalBytes;
                FilesInfo = filesInfo;
                UnpackInfo = unpackInfo;
                Stream = stream;
                GetZipFile = getZipFile;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            /// <summary>
            /// The finalizer path skips DisposeManaged, so the streams and attached objects are
            /// never touched from the finalizer thread. It only marks the zip as disposed.
            /// </summary>
            ~Zip()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Calls after the first return early, so Dispose can be called any number of times.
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
            /// Ties the lifetime of another object to this zip. Adding the same object twice means
            /// it is disposed twice.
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
        /// A read-only, non-seekable adapter from IPackageStream to System.IO.Stream. Every member
        /// other than Read, Length and the Can flags throws UnpredictedCondition, so the zip reader
        /// may only read forward.
        /// </summary>
        private class ZipFileStream : Stream
        {
            private readonly IPackageStream _packageStream;

            public ZipFileStream(IPackageStream packageStream)
            {
                _packageStream = packageStream;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Wraps the caller's array, offset and count in a Buffer, reads with no
                // cancellation and null handlers, and returns the length of the buffer that comes
                // back as the number of bytes read. Under the Stream contract, zero tells the zip
                // reader the input is used up.
                return (int)_packageStream.Read(new Buffer<byte>(buffer, new BufferOffset(offset), new BufferLength(count)), CancellationToken.None, null, null).Length;
            }

            public override long Length
            {
                // Converts the package stream's BytesCount with an explicit cast.
                get { return (long) _packageStream.Length; }
            }

            public override void Flush()
            {
                throw new UnpredictedCondition(@"Flush shouldn't be called.");
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new UnpredictedCondition(@"Seek shouldn't be called.");
            }

            public override void SetLength(long value)
            {
                throw new UnpredictedCondition(@"SetLength shouldn't be called.");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new UnpredictedCondition(@"Write shouldn't be called.");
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

            /// <summary>
            /// Both accessors throw. CanSeek returning false tells stream consumers not to rely on
            /// position.
            /// </summary>
            public override long Position
            {
                get { throw new UnpredictedCondition(@"Get Position shouldn't be called."); }
                set { throw new UnpredictedCondition(@"Set Position shouldn't be called."); }
            }
        }

        /// <summary>
        /// The package size becomes the zip's TotalBytes.
        /// </summary>
        private IPackageDisposable Execute(ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemoteZipUnpackInfo unpackInfo, IPackageStream stream, BytesCount size)
        {
            return NewZip(size, filesInfo, unpackInfo, stream);
        }

        public GetZipFileDelegate GetZipFile { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        private Zip NewZip(BytesCount totalBytes, ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemoteZipUnpackInfo unpackInfo, IPackageStream stream)
        {
            return new Zip(totalBytes, filesInfo, unpackInfo, stream, GetZipFile, Log, BeginLogRegion, EndLogRegion);
        }

        public GetZip(GetZipFileDelegate getZipFile, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getZipFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetZipFile = getZipFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Validates its arguments before Execute, then applies the same log-and-wrap scheme as
        /// Zip, so callers only ever see cancellation or FunctionFatalError.
        /// </summary>
        private IPackageDisposable DelegateExecute(ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemoteZipUnpackInfo unpackInfo, IPackageStream stream, BytesCount size)
        {
            Arg.IsValid(filesInfo, "filesInfo");
            Arg.IsValid(unpackInfo, "unpackInfo");
            Arg.IsNotNull(stream, "stream");
            Arg.IsValid(size, "size");

            try
            {
                return Execute(filesInfo, unpackInfo, stream, size);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetZip has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetZip failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetZip finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned method group is bound to this instance, so the delegate keeps this GetZip
        /// and its injected delegates alive.
        /// </summary>
        public GetZipDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory for GetZipDelegate. Under Autofac's default lifetime, each
            // resolution builds a new GetZip from freshly resolved log and file delegates.
            builder.Register(context => new GetZip(context.Resolve<GetZipFileDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// These helpers wrap a message and an optional exception in a LogMessage at a fixed level
        /// and pass it to the injected Log delegate.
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
