using System;
using System.Collections.Generic;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Locks an existing file against every other opening until the lock is disposed.
    /// </summary>
    public class GetFileLock
    {
        /// <summary>
        /// Holds the file open with no sharing; disposing it releases the lock.
        /// </summary>
        private class FileLock : IFileLockDisposable
        {
            private readonly System.IO.FileStream _stream;
            private readonly ObjectDisposalHandler _disposalHandler;
            /// <summary>
            /// Created on the first attach. Null means nothing is attached.
            /// </summary>
            private List<IDisposable> _attachedDisposables;

            public FileLock(System.IO.FileStream stream)
            {
                Arg.IsNotNull(stream, nameof(stream));
                _stream = stream;
                _disposalHandler = new ObjectDisposalHandler(this);
            }

            /// <summary>
            /// A second Dispose does nothing. The stream closes first, so the lock is free before
            /// attached disposables run, in the order they were attached.
            /// </summary>
            public void Dispose()
            {
                if (_disposalHandler.IsDisposed)
                {
                    return;
                }

                _stream.Dispose();
                if (_attachedDisposables != null)
                {
                    foreach (IDisposable disposable in _attachedDisposables)
                    {
                        disposable.Dispose();
                    }
                }

                _disposalHandler.MarkAsDisposed();
            }

            public void AttachDisposable(IDisposable disposable)
            {
                Assert.IsNotNull(disposable);
                // Attaching after disposal throws, since nothing would dispose the object later.
                _disposalHandler.ThrowIfDisposed();
                (_attachedDisposables ??= new List<IDisposable>()).Add(disposable);
            }
        }

        private IFileLockDisposable Execute(Path path)
        {
            // The catches run most specific first. FileNotFoundException and
            // DirectoryNotFoundException derive from IOException, so they must stay above its
            // catch or missing files would be reported as in use.
            try
            {
                // FileMode.Open never creates a file. FileShare.None makes every other open of the
                // file fail while this stream lives.
                return new FileLock(new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None));
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
            catch (System.IO.FileNotFoundException e)
            {
                throw new NotExistingFile(path, e);
            }
            catch (System.IO.DirectoryNotFoundException e)
            {
                throw new NotExistingFile(path, e);
            }
            catch (System.IO.IOException e)
            {
                // Opening fails with a plain IOException when another handle holds the lock.
                throw new FileAlreadyInUse(path, e);
            }
        }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetFileLock(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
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
        /// The caller owns the returned lock and must dispose it to release the file.
        /// </summary>
        private IFileLockDisposable DelegateExecute(
            Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionAndReturnDelegate<FileAlreadyInUse> onFileAlreadyInUse)
        {
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object result = onUnauthorizedAccess(e);
                // The handler's result is returned as the lock. A null result gives the caller no
                // lock.
                return (IFileLockDisposable) result;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                object result = onNotExistingFile(e);
                return (IFileLockDisposable) result;
            }
            catch (FileAlreadyInUse e)
            {
                if (onFileAlreadyInUse == null)
                {
                    throw;
                }

                object result = onFileAlreadyInUse(e);
                return (IFileLockDisposable) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetFileLock has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetFileLock failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("GetFileLock finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="GetFileLockDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="GetFileLockDelegate"/> delegate wrapping this class method.</returns>
        public GetFileLockDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new GetFileLock(
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
