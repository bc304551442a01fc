/*
 * Wraps a ZipInputStream as an update package file. The delegate from GetDelegate calls
 * DelegateExecute, which validates the input and calls Execute. Execute puts the zip stream inside
 * a ZipFileStream, then builds a ZipDataFile or ZipPatchFile from the package file info, using
 * that one stream as its Stream. The stream is attached to the file built for it, so disposing the
 * returned file disposes the stream too. Every nested object gets the same three log delegates
 * from the GetZipFile instance. Each catch chain logs cancellations and function failures before
 * rethrowing, and wraps any other exception in FunctionFatalError.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using ICSharpCode.SharpZipLib.Zip;
using TalteNo.Apps.Remote;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetZipFile
    {
        /// <summary>
        /// Adapts a ZipInputStream to the package file stream contract: reads go straight to the
        /// zip stream, and errors become handler results, rethrows or FunctionFatalError. In
        /// Execute it is owned by the package file it is attached to.
        /// </summary>
        private class ZipFileStream : IPackageFileStreamDisposable
        {
            /// <summary>
            /// Created on the first AttachDisposable call, so it stays null for an instance that
            /// never had anything attached, and Dispose checks for that null. Items are disposed in
            /// the order they were added, and a duplicate entry is disposed once per entry.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Records whether Dispose has already run; Dispose returns early once it is marked,
            /// and Read consults it before touching the zip stream.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;
            
            private const string ClassName = "ZipFileStream";

            private ZipInputStream Stream { get; }

            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            /// <summary>
            /// Reads bytes from the stream.
            /// </summary>
            /// <param name="buffer">The buffer to read bytes into.</param>
            /// <param name="cancellationToken">A cancellation token to cancel read operation.</param>
            /// <exception cref="FunctionFatalError">
            /// Throws <see cref="FunctionFatalError"/> when a fatal error occurred during this function.
            /// </exception>
            /// <exception cref="OperationCanceledException">Throws <see cref="OperationCanceledException"/>
            /// when received a cancellation request.</exception>
            public StreamReadResult Read(Buffer<byte> buffer, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, nameof(buffer));
                
                // Catch order matters. The two auth key exceptions go to their handlers.
                // Cancellations and FunctionFatalError are logged and rethrown unchanged. Only
                // what is left is wrapped in a new FunctionFatalError, so a failure is never
                // wrapped twice and cancellation still reaches the caller as an
                // OperationCanceledException.
                try
                {
                    return ExecuteRead(buffer, cancellationToken);
                }
                catch (InvalidAppAuthKey exception)
                {
                    // Without a handler the auth key exception propagates unchanged to the caller;
                    // a rethrow from inside a catch block is not seen by the later catch clauses
                    // of the same try.
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }
                    // The handler's return value becomes the result of Read: null maps to
                    // default(StreamReadResult), and anything else must be a boxed
                    // StreamReadResult for the cast below to succeed.
                    object result = onInvalidAppAuthKey(exception);
                    if (result == null)
                    {
                        return default(StreamReadResult);
                    }
                    return (StreamReadResult)result;
                }
                catch (ExpiredAppAuthKey exception)
                {
                    // Same rule as for InvalidAppAuthKey: a missing handler rethrows, a null
                    // result gives default(StreamReadResult), and any other result is cast.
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
                    LogInfo("ZipFileStream::Read has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("ZipFileStream::Read failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    // Any exception not matched above, for example one raised by the zip stream,
                    // is logged with its details and wrapped. Callers therefore only have to catch
                    // FunctionFatalError besides the documented cases.
                    LogError("ZipFileStream::Read finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }
            
            private StreamReadResult ExecuteRead(Buffer<byte> buffer, CancellationToken cancellationToken)
            {
                // Reads into the buffer's own array at its offset, asking for at most its length.
                // The count the zip stream returns can be smaller than the length, and it becomes
                // the StreamReadLength. Example: a buffer with offset 16 and length 4096 fills at
                // most array slots 16 to 4111. Offset and length are cast to int because the zip
                // stream's Read takes int arguments.
                return new StreamReadResult(new StreamReadLength(Stream.Read(buffer.Array, (int)buffer.Offset, (int)buffer.Length)));
            }

            /// <summary>
            /// All four arguments are required. The log delegates are the ones held by the
            /// GetZipFile that creates this instance, so its messages go to the same log.
            /// </summary>
            public ZipFileStream(ZipInputStream stream, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

            // The finalizer
            ~ZipFileStream()
            {
                // Runs only if Dispose was never called. It passes false, so attached disposables,
                // which may already have been finalized themselves, are left alone.
                Dispose(false);
            }
            
            public void Dispose()
            {
                Dispose(true);
                // After an explicit Dispose the finalizer has nothing left to do, so it is
                // suppressed.
                GC.SuppressFinalize(this);
            }
            
            private void Dispose(bool isDisposing)
            {
                // Makes Dispose idempotent: a second call, or the finalizer after an explicit
                // call, returns here without disposing the attached objects again.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }
                // Attached objects are managed, so they are disposed only on the explicit path; on
                // the finalizer path they may already be gone.
                if (isDisposing)
                {
                    DisposeManaged();
                    
                    if (_attachedDisposables != null)
                    {
                        foreach (var disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }
                DisposeUnmanaged();
                
                // Marked only after all attached disposables have been disposed. If one of them
                // throws, this line is not reached and the instance stays unmarked.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Ties the lifetime of another object to this one: the object is disposed when this
            /// instance is disposed explicitly.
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
        /// A package data file that pairs an app path and version id with the stream that yields
        /// its bytes. It does not read the stream itself. Disposing it explicitly disposes whatever
        /// was attached, which in Execute is the ZipFileStream.
        /// </summary>
        private class ZipDataFile : IPackageDataFileDisposable
        {
            private List<IDisposable> _attachedDisposables;

            private readonly ObjectDisposalHandler _disposalHandler;
            
            private const string ClassName = "ZipDataFile";

            public AppPath Path { get; }
            public AppVersionId VersionId { get; }
            public IPackageFileStream Stream { get; }

            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }

            /// <summary>
            /// Path and version id must pass Arg.IsValid, and the stream and log delegates must be
            /// non-null. Stream is exposed as given, so readers of this file read from the
            /// ZipFileStream built in Execute.
            /// </summary>
            public ZipDataFile(AppPath path, AppVersionId versionId, IPackageFileStream stream, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(path, nameof(path));
                Arg.IsValid(versionId, nameof(versionId));
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Path = path;
                VersionId = versionId;
                Stream = stream;
                
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);
                Constructor();
            }
            
            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            ~ZipDataFile()
            {
                Dispose(false);
            }
            
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            
            /// <summary>
            /// Same disposal sequence as ZipFileStream: return if already disposed, dispose
            /// attached objects only on the explicit path, then mark as disposed.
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
                        foreach (var disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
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
        /// A package patch file holding an app path, source and target version ids, the
        /// IsPatchEmpty flag and the stream with its bytes. Disposal works as in ZipDataFile, with
        /// the ZipFileStream attached by Execute.
        /// </summary>
        private class ZipPatchFile : IPackagePatchFileDisposable
        {
            private List<IDisposable> _attachedDisposables;

            private readonly ObjectDisposalHandler _disposalHandler;
            
            private const string ClassName = "ZipPatchFile";

            public AppPath Path { get; }
            public AppVersionId SourceVersionId { get; }
            public AppVersionId TargetVersionId { get; }
            public bool IsPatchEmpty { get; }
            public IPackageFileStream Stream { get; }
            
            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }

            /// <summary>
            /// Each version id is checked on its own, and nothing here compares source with target.
            /// isPatchEmpty is stored without being checked against the stream.
            /// </summary>
            public ZipPatchFile(AppPath path, AppVersionId sourceVersionId, AppVersionId targetVersionId, bool isPatchEmpty, IPackageFileStream stream, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(path, nameof(path));
                Arg.IsValid(sourceVersionId, nameof(sourceVersionId));
                Arg.IsValid(targetVersionId, nameof(targetVersionId));
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Path = path;
                SourceVersionId = sourceVersionId;
                TargetVersionId = targetVersionId;
                IsPatchEmpty = isPatchEmpty;
                Stream = stream;
                
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);
                Constructor();
            }
            
            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
            }

            ~ZipPatchFile()
            {
                Dispose(false);
            }
            
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            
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
                        foreach (var disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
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
        /// Handed to every nested object built through the New* factories below, so all of them log
        /// through the same delegates.
        /// </summary>
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }
        
        /// <summary>
        /// These factories give each nested object this instance's log delegates without the caller
        /// passing them.
        /// </summary>
        private ZipFileStream NewZipFileStream(ZipInputStream stream)
        {
            return new ZipFileStream(stream, Log, BeginLogRegion, EndLogRegion);
        }

        private ZipDataFile NewZipDataFile(AppPath path, AppVersionId versionId, IPackageFileStream stream)
        {
            return new ZipDataFile(path, versionId, stream, Log, BeginLogRegion, EndLogRegion);
        }

        private ZipPatchFile NewZipPatchFile(AppPath path, AppVersionId sourceVersionId, AppVersionId targetVersionId, bool isPatchEmpty, IPackageFileStream stream)
        {
            return new ZipPatchFile(path, sourceVersionId, targetVersionId, isPatchEmpty, stream, Log, BeginLogRegion, EndLogRegion);
        }

        /// <summary>
        /// Stores the log delegates used by DelegateExecute and handed on to every object created
        /// by Execute.
        /// </summary>
        public GetZipFile(LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Entry point behind the delegate: it checks that info is valid and stream is non-null,
        /// then runs Execute. Cancellations and FunctionFatalError are logged and rethrown as they
        /// are, and any other exception is logged with its details and wrapped in
        /// FunctionFatalError.
        /// </summary>
        private IPackageFileDisposable DelegateExecute(AppRemotePackageFileInfo info, ZipInputStream stream)
        {
            Arg.IsValid(info, nameof(info));
            Arg.IsNotNull(stream, nameof(stream));
            
            try
            {
                return Execute(info, stream);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetZipFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetZipFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetZipFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        private IPackageFileDisposable Execute(AppRemotePackageFileInfo info, ZipInputStream stream)
        {
            // The zip stream is wrapped once, and this same ZipFileStream instance becomes the
            // Stream of whichever file object is built.
            ZipFileStream zipFileStream = NewZipFileStream(stream);
            
            IPackageFileDisposable packageFile = null;

            // Data and patch info are checked in this order, so when both are present the patch
            // file built below replaces the data file as the result.
            if (info.DataFileInfo.HasValue)
            {
                var dataFileInfo = info.DataFileInfo.Value;
                packageFile = NewZipDataFile(dataFileInfo.Path, dataFileInfo.VersionId, zipFileStream);
            }
            
            if (info.PatchFileInfo.HasValue)
            {
                var patchFileInfo = info.PatchFileInfo.Value;
                packageFile = NewZipPatchFile(patchFileInfo.Path, patchFileInfo.SourceVersionId, patchFileInfo.TargetVersionId, patchFileInfo.IsPatchEmpty, zipFileStream);
            }
            
            // At least one of DataFileInfo and PatchFileInfo must have a value; otherwise
            // packageFile is still null here.
            Assert.IsNotNull(packageFile);
            // Attaching makes the returned file the owner of the stream: disposing the file
            // explicitly disposes the ZipFileStream. Callers must dispose the returned object.
            packageFile.AttachDisposable(zipFileStream);
            return packageFile;
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so it keeps the instance and its log
        /// delegates alive for as long as the delegate is held.
        /// </summary>
        public GetZipFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }
        
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory that resolves the three log delegates, builds a GetZipFile and
            // registers its delegate, so consumers resolve GetZipFileDelegate rather than the
            // class. With Autofac's default lifetime a new instance is built for each resolve.
            builder.Register(context => new GetZipFile(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }
        #region Logging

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
