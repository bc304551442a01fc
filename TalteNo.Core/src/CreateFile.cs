/*
 * Creates a new file after making sure its parent directory exists, and hands back a write-only
 * stream wrapper as IFileWriteStreamDisposable. Execute rejects a path already taken by a file or
 * directory, asks the injected CreateParentDir delegate for the parent, and opens a FileStream. It
 * attaches that stream to a nested FileWriteStream, so disposing the wrapper closes the file.
 * DelegateExecute maps expected failures to caller handlers whose return value becomes the result,
 * and the wrapper's Write follows the same handler and logging scheme. The factory passes the
 * delegates it was given to every wrapper it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class CreateFile
    {
        /// <summary>
        /// Holds the opened file stream through its attached-disposables list, so the stream is
        /// closed only when Dispose is called on the wrapper. The finalizer path does not dispose
        /// attached objects.
        /// </summary>
        private class FileWriteStream : IFileWriteStreamDisposable
        {
            /// <summary>
            /// Created on the first AttachDisposable call and null until then, which is why Dispose
            /// checks it before iterating.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            private readonly ObjectDisposalHandler _disposalHandler;
            private const string ClassName = "FileWriteStream";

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
            /// Buffer's Offset and Length are cast to int to fit Stream.Write, and any IOException
            /// raised by the write is reported as OutOfFreeDiskSpace.
            /// </summary>
            private void ExecuteWrite(Buffer<byte> buffer)
            {
                try
                {
                    Stream.Write(buffer.Array, (int)buffer.Offset, (int)buffer.Length);
                }
                catch (IOException exception)
                {
                    throw new OutOfFreeDiskSpace(exception);
                }
            }

            private CreateParentDirDelegate CreateParentDir { get; }
            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }
            private Stream Stream { get; }

            /// <summary>
            /// The disposal check runs before argument validation, so a disposed wrapper throws
            /// even for an invalid buffer. When a handler is given for an expected failure, the
            /// failed write ends in a normal return. Other errors are logged and wrapped in
            /// FunctionFatalError unless they are already wrapped.
            /// </summary>
            public void Write(Buffer<byte> buffer, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
                HandleExceptionDelegate<OutOfFreeDiskSpace> onOutOfFreeDiskSpace)
            {
                _disposalHandler.ThrowIfDisposed();
                Arg.IsValid(buffer, nameof(buffer));

                try
                {
                    ExecuteWrite(buffer);
                }
                catch (UnauthorizedAccess exception)
                {
                    if (onUnauthorizedAccess == null) throw;
                    onUnauthorizedAccess(exception);
                }
                catch (OutOfFreeDiskSpace exception)
                {
                    if (onOutOfFreeDiskSpace == null) throw;
                    onOutOfFreeDiskSpace(exception);
                }
                catch (OperationCanceledException)
                {
                    LogInfo("FileWriteStream::Write has been cancelled.");
                    throw;
                }
                catch (FunctionFatalError)
                {
                    LogError("FileWriteStream::Write failed due to other function failure.");
                    throw;
                }
                catch (Exception exception)
                {
                    LogError("FileWriteStream::Write finished with fatal error.", exception);
                    throw new FunctionFatalError(exception);
                }
            }

            /// <summary>
            /// A null argument stops construction before any property is set. The disposal handler
            /// must exist before any Write or Dispose, because both consult it.
            /// </summary>
            public FileWriteStream(Stream stream, CreateParentDirDelegate createParentDir, LogDelegate log,
                BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
            {
                Arg.IsNotNull(stream, nameof(stream));
                Arg.IsNotNull(createParentDir, nameof(createParentDir));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Stream = stream;
                CreateParentDir = createParentDir;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            /// <summary>
            /// The finalizer passes false, so only the unmanaged step runs. Attached objects such
            /// as the file stream are left to their own finalization.
            /// </summary>
            ~FileWriteStream()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The IsDisposed check makes a second call do nothing. Attached objects are disposed
            /// in the order they were attached, and only on the explicit path. MarkAsDisposed comes
            /// last, so if an attached Dispose throws, the wrapper stays unmarked and a later call
            /// walks the whole list again.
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
            /// The order of attachment sets the disposal order, and an object attached twice is
            /// disposed twice.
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
        /// Both existence checks run before anything is created. FileInfo.Exists is false for a
        /// directory, so a directory at the path passes the first check and is reported as
        /// ConflictingDir by the second.
        /// </summary>
        private IFileWriteStreamDisposable Execute(Path path)
        {
            try
            {
                var fileInfo = new FileInfo(path);

                if (fileInfo.Exists)
                {
                    throw new ConflictingFile(path);
                }

                var directoryInfo = new DirectoryInfo(path);

                if (directoryInfo.Exists)
                {
                    throw new ConflictingDir(path);
                }

                // The parent is created with no unauthorized-access handler, so that failure
                // leaves CreateParentDir as UnauthorizedAccess and reaches DelegateExecute's
                // handler. A file in the parent's place becomes UnpredictedException. Because it
                // is thrown from inside CreateParentDir's catch clause, it escapes that method's
                // handlers and reaches the general clauses in DelegateExecute.
                CreateParentDir(path, null, e =>
                {
                    throw new UnpredictedException(e);
                });

                // FileMode.Create would overwrite an existing file, but the checks above have
                // already refused one. The stream is attached right after the wrapper is built, so
                // disposing the wrapper closes it.
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
                FileWriteStream fileWriteStream = NewFileWriteStream(stream);
                fileWriteStream.AttachDisposable(stream);

                return fileWriteStream;
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new UnauthorizedAccess(exception);
            }
        }

        
        public CreateParentDirDelegate CreateParentDir { get; }
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        private FileWriteStream NewFileWriteStream(Stream stream)
        {
            return new FileWriteStream(stream, CreateParentDir, Log, BeginLogRegion, EndLogRegion);
        }

        public CreateFile(CreateParentDirDelegate createParentDir, LogDelegate log,
            BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createParentDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateParentDir = createParentDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A handler's return value is cast to IFileWriteStreamDisposable and becomes the result,
        /// so a handler may return a substitute stream or null. A value of any other type makes the
        /// cast throw InvalidCastException, which leaves the method without logging or wrapping.
        /// </summary>
        private IFileWriteStreamDisposable DelegateExecute(Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<ConflictingFile> onConflictingFile,
            HandleExceptionAndReturnDelegate<ConflictingDir> onConflictingDir)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null) throw;
                return (IFileWriteStreamDisposable)onUnauthorizedAccess(exception);
            }
            catch (ConflictingFile exception)
            {
                if (onConflictingFile == null) throw;
                return (IFileWriteStreamDisposable)onConflictingFile(exception);
            }
            catch (ConflictingDir exception)
            {
                if (onConflictingDir == null) throw;
                return (IFileWriteStreamDisposable)onConflictingDir(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("CreateFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("CreateFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("CreateFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance and keeps its injected delegates alive
        /// for as long as it is held.
        /// </summary>
        public CreateFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a new CreateFile with a resolved CreateParentDirDelegate, so
            // that delegate must be registered as well.
            builder.Register(context => new CreateFile(context.Resolve<CreateParentDirDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            // Each level helper wraps the message and optional exception in a LogMessage and
            // passes it to the injected Log delegate.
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
