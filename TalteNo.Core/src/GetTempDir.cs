/*
 * Creates a uniquely named temporary directory and hands it back as an ITempDirDisposable that
 * deletes the directory when it is disposed or finalized. Execute takes the unique name of a temp
 * file made by the system, deletes that file and creates a directory at the same path. It then
 * wraps the directory in the nested TempDir, which receives the factory's own file-system and log
 * delegates. Objects attached to a TempDir are disposed with it, before the directory is removed.
 * Callers get the factory through GetTempDirDelegate and may pass a handler that supplies a result
 * when access is denied.
 */
using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public class GetTempDir
    {
        private class TempDir : IDisposable, ITempDirDisposable
        {
            /// <summary>
            /// Created on the first AttachDisposable call, so it stays null when nothing is
            /// attached.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            /// <summary>
            /// Records whether disposal has finished, so later Dispose calls and the finalizer then
            /// do nothing.
            /// </summary>
            private readonly ObjectDisposalHandler _disposalHandler;

            private const string ClassName = "TempDir";

            private void Constructor()
            {
            }

            private void DisposeManaged()
            {
            }

            private void DisposeUnmanaged()
            {
                // If access is denied, the directory is left behind with a warning and disposal
                // does not fail. This matters because this step also runs from the finalizer,
                // where an unhandled exception ends the process.
                DeleteDirRecursivelyIfExists(Path,
                    (UnauthorizedAccess e) =>
                    {
                        LogWarning("Unable to delete directory because of unauthorized access. Leaving temporary directory.", e);
                    });
            }

            private CreateDirDelegate CreateDir { get; }
            private DeleteFileIfExistsDelegate DeleteFileIfExists { get; }
            private DeleteDirRecursivelyIfExistsDelegate DeleteDirRecursivelyIfExists { get; }
            private LogDelegate Log { get; }
            private BeginLogRegionDelegate BeginLogRegion { get; }
            private EndLogRegionDelegate EndLogRegion { get; }
            public Path Path { get; }

            public TempDir(
                Path path,
                CreateDirDelegate createDir,
                DeleteFileIfExistsDelegate deleteFileIfExists,
                DeleteDirRecursivelyIfExistsDelegate deleteDirRecursivelyIfExists,
                LogDelegate log,
                BeginLogRegionDelegate beginLogRegion,
                EndLogRegionDelegate endLogRegion)
            {
                Arg.IsValid(path, nameof(path));
                Arg.IsNotNull(createDir, nameof(createDir));
                Arg.IsNotNull(deleteFileIfExists, nameof(deleteFileIfExists));
                Arg.IsNotNull(deleteDirRecursivelyIfExists, nameof(deleteDirRecursivelyIfExists));
                Arg.IsNotNull(log, nameof(log));
                Arg.IsNotNull(beginLogRegion, nameof(beginLogRegion));
                Arg.IsNotNull(endLogRegion, nameof(endLogRegion));

                Path = path;

                CreateDir = createDir;
                DeleteFileIfExists = deleteFileIfExists;
                DeleteDirRecursivelyIfExists = deleteDirRecursivelyIfExists;
                Log = log;
                BeginLogRegion = beginLogRegion;
                EndLogRegion = endLogRegion;

                _disposalHandler = new ObjectDisposalHandler(this);

                Constructor();
            }

            ~TempDir()
            {
                // From the finalizer only the directory is deleted. Attached objects are not
                // touched because they may already have been finalized.
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                // After an explicit dispose the finalizer is no longer needed, so it is
                // suppressed.
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                // Attached disposables are disposed before the directory is deleted, in the order
                // they were attached. An exception from one of them skips the remaining ones, the
                // deletion and the disposed mark.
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

                // Marking comes last, so the object only reads as disposed once the deletion call
                // has returned.
                _disposalHandler.MarkAsDisposed();
            }

            /// <summary>
            /// Ties the lifetime of another object to this directory; adding the same object twice
            /// makes it disposed twice.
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
        /// GetTempFileName creates an empty file with a unique name in the user's temp folder and
        /// returns its path. That file is deleted and a directory is created at the same path,
        /// which reuses a name the system has just reserved. Backslashes become forward slashes and
        /// any trailing slash is trimmed, giving the same path form the other path functions
        /// produce.
        /// </summary>
        private ITempDirDisposable Execute()
        {
            string tempDirPath = System.IO.Path.GetTempFileName();
            tempDirPath = tempDirPath.Replace('\\', '/');
            tempDirPath = tempDirPath.TrimEnd('/');

            var path = new Path(tempDirPath);

            DeleteFileIfExists(path, null);

            // A file that reappears at this path after the deletion is treated as an impossible
            // state and raised as UnpredictedException.
            CreateDir(path, null, (ConflictingFile e) => throw new UnpredictedException(e));

            return NewTempDir(path);
        }

        public CreateDirDelegate CreateDir { get; }
        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; }
        public DeleteDirRecursivelyIfExistsDelegate DeleteDirRecursivelyIfExists { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Passes the factory's delegates on, so the directory is deleted and its warnings are
        /// logged through the same services that created it.
        /// </summary>
        private TempDir NewTempDir(Path path)
        {
            return new TempDir(
                path,
                CreateDir,
                DeleteFileIfExists,
                DeleteDirRecursivelyIfExists,
                Log,
                BeginLogRegion,
                EndLogRegion);
        }

        public GetTempDir(
            CreateDirDelegate createDir,
            DeleteFileIfExistsDelegate deleteFileIfExists,
            DeleteDirRecursivelyIfExistsDelegate deleteDirRecursivelyIfExists,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(createDir);
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(deleteDirRecursivelyIfExists);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            CreateDir = createDir;
            DeleteFileIfExists = deleteFileIfExists;
            DeleteDirRecursivelyIfExists = deleteDirRecursivelyIfExists;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Only UnauthorizedAccess is routed to the caller, and a null handler rethrows it. The
        /// handler's result is cast to ITempDirDisposable, so a null result is returned as null.
        /// </summary>
        private ITempDirDisposable DelegateExecute(HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            try
            {
                return Execute();
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                return (ITempDirDisposable) onUnauthorizedAccess(exception);
            }
            catch (OperationCanceledException) 
            {
                LogInfo("GetTempDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) 
            {
                LogError("GetTempDir failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetTempDir finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetTempDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registered as a factory for GetTempDirDelegate, so each resolution builds a
            // GetTempDir from the resolved delegates.
            builder.Register(context =>
            {
                var getTempDir = new GetTempDir(
                    context.Resolve<CreateDirDelegate>(),
                    context.Resolve<DeleteFileIfExistsDelegate>(),
                    context.Resolve<DeleteDirRecursivelyIfExistsDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return getTempDir.GetDelegate();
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
