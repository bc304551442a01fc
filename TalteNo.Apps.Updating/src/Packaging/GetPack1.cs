/*
 * Builds a disposable package object over a package stream and hands out its files one at a time.
 * GetPack1 is registered in an Autofac container as a factory. Its delegate validates the inputs
 * and wraps them in a nested Pack1. Pack1 walks the unpack info's file list in order and matches
 * each entry by path against the package file infos. It then asks the injected GetPack1FileC
 * delegate to build the file over the shared stream. The pack owns each file it returns: the next
 * request, or disposing the pack, disposes the previous one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autofac;
using TalteNo.Api.Models;
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using FileInfo = System.IO.FileInfo;

namespace TalteNo.Apps.Updating.Packaging
{
    public class GetPack1
    {
        /// <summary>
        /// Keeps a cursor into the unpack file list and owns the file it returned most recently.
        /// </summary>
        class Pack1 : IPackageDisposable
        {
            const string ClassName = "Pack1";
            
            /// <summary>
            /// Gets the last file additionally disposed when the pack is disposed.
            /// </summary>
            private IPackageFileDisposable _lastFile;

            /// <summary>
            /// Starts at -1 so the first GetNextFile call examines entry 0. It only ever grows, so
            /// an entry is never revisited.
            /// </summary>
            private int _lastFileIndex = -1;

            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Public methods consult it to refuse work after disposal, and Dispose uses it to run
            /// only once.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
                // Only the file currently held is released here; earlier files were already
                // disposed by ExecuteGetNextFile when the cursor moved on.
                _lastFile?.Dispose();
            }

            private void DisposeUnmanaged()
            {
            }

            /// <summary>
            /// Progress is the stream's current position plus the bytes it reports as buffered. For
            /// example, position 4096 with 512 buffered gives 4608.
            /// </summary>
            private BytesCount ExecuteGetProcessedBytes()
            {
                #region Init

                var currentBytes = Stream.GetCurrentPosition();
                var bufferedBytes = Stream.GetBufferedBytes();

                #endregion

                return currentBytes + bufferedBytes;
            }

            /// <summary>
            /// Returns a file for the next unpack entry that has a matching package file info, or
            /// null once the list is exhausted. Unmatched entries are skipped. With three entries
            /// where only the second matches, the first call examines indices 0 and 1 and returns
            /// the file for 1. The second call examines 2 and returns null.
            /// </summary>
            private IPackageFileDisposable ExecuteGetNextFile(CancellationToken cancellationToken)
            {
                // The previous file is released before moving on, so callers must not use a
                // returned file after their next call.
                if (_lastFile != null)
                {
                    _lastFile.Dispose();
                    _lastFile = null;
                }

                while (_lastFile == null)
                {
                    // Checked on every pass, so a long run of unmatched entries can still be
                    // cancelled.
                    cancellationToken.ThrowIfCancellationRequested();

                    #region Init

                    // The bound is checked before incrementing, so at the end _lastFileIndex stays
                    // on the last index and every later call returns null.
                    if (_lastFileIndex + 1 >= UnpackInfo.FilesInfo.Length)
                    {
                        return null;
                    }

                    _lastFileIndex++;

                    var unpackInfo =
                        UnpackInfo.FilesInfo[_lastFileIndex];

                    // Paths are compared as strings. An entry with no matching info leaves
                    // potentialFileInfo without a value, and the loop moves on to the next entry.
                    var potentialFileInfo =
                        FilesInfo.FirstOrNull(x => (string) x.Path == (string) unpackInfo.Path);

                    #endregion

                    if (potentialFileInfo.HasValue)
                    {
                        // The file reads from the pack's own stream, using the pack-wide
                        // encryption, compression method and password. The error callback turns
                        // any reported exception into an UnpredictedException thrown inside the
                        // callback. The last two arguments are null.
                        _lastFile = GetPack1FileC(
                            potentialFileInfo.Value,
                            Stream,
                            unpackInfo,
                            UnpackInfo.Encryption,
                            UnpackInfo.CompressionMethod,
                            UnpackInfo.Password,
                            cancellationToken,
                            e => throw new UnpredictedException(e),
                            null,
                            null);

                        Assert.IsNotNullFromDelegate(_lastFile);

                        // Kept in _lastFile so the next call or Dispose releases it.
                        return _lastFile;
                    }
                }

                return null;
            }

            GetPack1FileCDelegate GetPack1FileC { get; }
            LogDelegate Log { get; }
            BeginLogRegionDelegate BeginLogRegion { get; }
            EndLogRegionDelegate EndLogRegion { get; }
            
            public BytesCount TotalBytes { get; }

            ImmutableArray<AppRemotePackageFileInfo> FilesInfo { get; }
            AppRemotePack1UnpackInfo UnpackInfo { get; }
            IPackageStream Stream { get; }
            
            public Pack1(BytesCount totalBytes,
                ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemotePack1UnpackInfo unpackInfo, IPackageStream stream, GetPack1FileCDelegate getPack1FileC,
                LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                #region Copy arguments

                TotalBytes = totalBytes;
                FilesInfo = filesInfo;
                UnpackInfo = unpackInfo;
                Stream = stream;
                GetPack1FileC = getPack1FileC;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                #endregion

                #region Check arguments

                Arg.IsValid(totalBytes, nameof(totalBytes));
                Arg.IsValid(filesInfo, nameof(filesInfo));
                Arg.IsValid(unpackInfo, nameof(unpackInfo));
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(getPack1FileC, nameof(getPack1FileC));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                #endregion

                #region Init

                _disposalHandler = new ObjectDisposalHandler(this);

                #endregion

                Constructor();
            }

            /// <summary>
            /// The finalizer runs only unmanaged cleanup, because the held file and attached
            /// objects may already have been finalized.
            /// </summary>
            ~Pack1()
            {
                Dispose(false);
            }

            /// <summary>
            /// Explicit disposal releases the held file and the attached disposables, then
            /// suppresses the now redundant finalizer.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Makes disposal idempotent: a second Dispose, or the finalizer after an explicit
                // one, does nothing.
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                if (isDisposing)
                {
                    DisposeManaged();

                    if (_attachedDisposables != null)
                    {
                        // Disposed in attach order. An object attached twice is disposed twice.
                        foreach (IDisposable disposable in _attachedDisposables)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                DisposeUnmanaged();

                // Reached only if cleanup finished; if a disposal throws, the pack stays unmarked.
                _disposalHandler.MarkAsDisposed();
            }
            
            public void AttachDisposable(IDisposable disposable)
            {
                #region Check arguments

                Assert.IsNotNull(disposable);

                #endregion

                if (_attachedDisposables == null)
                {
                    _attachedDisposables = new List<IDisposable>();
                }

                _attachedDisposables.Add(disposable);
            }
            
            /// <summary>
            /// Auth-key exceptions go to the optional handlers, and a handler's return value
            /// becomes the result. With a null handler the exception propagates unchanged.
            /// Cancellation and FunctionFatalError are logged and rethrown. Anything else is logged
            /// with detail and wrapped in FunctionFatalError.
            /// </summary>
            public IPackageFileDisposable GetNextFile(CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
            {
                #region Copy arguments

                #endregion

                #region Check arguments

                _disposalHandler.ThrowIfDisposed();

                #endregion

                try
                {
                    return ExecuteGetNextFile(cancellationToken);
                }
                catch (InvalidAppAuthKey e)
                {
                    if (onInvalidAppAuthKey == null)
                    {
                        throw;
                    }
                    else
                    {
                        var returnedData = onInvalidAppAuthKey(e);
                        // The handler's result is cast. A value of another type raises
                        // InvalidCastException, which the clauses below don't catch because it is
                        // thrown from inside a catch block.
                        return (IPackageFileDisposable) returnedData;
                    }
                }
                catch (ExpiredAppAuthKey e)
                {
                    if (onExpiredAppAuthKey == null)
                    {
                        throw;
                    }
                    else
                    {
                        var returnedData = onExpiredAppAuthKey(e);
                        // A file returned by a handler isn't stored in _lastFile, so the pack
                        // won't dispose it.
                        return (IPackageFileDisposable) returnedData;
                    }
                }
                catch (OperationCanceledException)
                {
                    LogInfo($"{ClassName}::GetNextFile has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError($"{ClassName}::GetNextFile failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError($"{ClassName}::GetNextFile finished with fatal error.", exception);
                    // Callers written like this one then log a FunctionFatalError with a short
                    // line only, since the detail was logged here.
                    throw new FunctionFatalError(exception);
                }
            }
            
            /// <summary>
            /// Same disposal guard and error translation as GetNextFile, without the auth-key
            /// handlers.
            /// </summary>
            public BytesCount GetProcessedBytes()
            {
                #region Copy arguments

                #endregion

                #region Check arguments

                _disposalHandler.ThrowIfDisposed();

                #endregion

                try
                {
                    return ExecuteGetProcessedBytes();
                }
                catch (OperationCanceledException)
                {
                    LogInfo($"{ClassName}::GetProcessedBytes has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError($"{ClassName}::GetProcessedBytes failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError($"{ClassName}::GetProcessedBytes finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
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
        /// Validation and error translation happen in DelegateExecute; this step only builds the
        /// pack.
        /// </summary>
        private IPackageDisposable Execute(ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemotePack1UnpackInfo unpackInfo, IPackageStream stream, BytesCount size)
        {
            #region Init
            
            #region Init parameters
            
            var localFilesInfo = filesInfo;
            var localUnpackInfo = unpackInfo;
            var localStream = stream;
            var localBytesCount = size;

            #endregion

            #region Init return value

            // Prepare variable which will be returned.
            IPackageDisposable result = null;

            #endregion

            #endregion

            result = NewPack1(localBytesCount, localFilesInfo, localUnpackInfo, localStream);

            return result;
        }

        public GetPack1FileCDelegate GetPack1FileC { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every pack built by one factory shares its GetPack1FileC and logging delegates.
        /// </summary>
        private Pack1 NewPack1(BytesCount totalBytes, ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemotePack1UnpackInfo unpackInfo, IPackageStream stream)
        {
            return new Pack1(totalBytes, filesInfo, unpackInfo, stream, GetPack1FileC,
                Log, BeginLogRegion, EndLogRegion);
        }
        
        public GetPack1(GetPack1FileCDelegate getPack1FileC, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            #region Copy arguments
            
            GetPack1FileC = getPack1FileC;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;

            #endregion
            
            #region Check arguments

            Assert.IsNotNull(getPack1FileC);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            #endregion
        }

        /// <summary>
        /// Validates the inputs, then builds the pack, translating errors the same way Pack1 does.
        /// The caller owns the returned pack and must dispose it.
        /// </summary>
        private IPackageDisposable DelegateExecute(ImmutableArray<AppRemotePackageFileInfo> filesInfo, AppRemotePack1UnpackInfo unpackInfo, IPackageStream stream, BytesCount size)
        {
            #region Check arguments

            Arg.IsValid(filesInfo, nameof(filesInfo));
            Arg.IsValid(unpackInfo, nameof(unpackInfo));
            Arg.IsNotNull(stream, nameof(stream));
            Arg.IsValid(size, nameof(size));

            #endregion

            try
            {
                // Execute internal function logic.
                return Execute(filesInfo, unpackInfo, stream, size);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetPack1 has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetPack1 failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetPack1 finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetPack1Delegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Only the lambda's return type, GetPack1Delegate, is registered. Under Autofac's default
        /// lifetime each resolution builds a new GetPack1.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder
                .Register(context =>
                {
                    var getPack1 = new GetPack1(
                        context.Resolve<GetPack1FileCDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );
                    return getPack1.GetDelegate();
                });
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
