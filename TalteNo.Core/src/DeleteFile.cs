/*
 * Deletes a single file through a delegate that the container hands out. Execute calls the
 * platform delete in a retry loop and turns platform exceptions into NotExistingFile or
 * UnauthorizedAccess. DelegateExecute validates the path and passes those two exceptions to the
 * caller's handlers, or rethrows them. It logs and wraps any other failure in FunctionFatalError.
 * RegisterInContainer builds an instance from the container's logging delegates and registers
 * GetDelegate's result as DeleteFileDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Deletes one file, retrying every second, up to MaxAttempts times, while it is locked, and
    /// maps platform errors to NotExistingFile or UnauthorizedAccess.
    /// </summary>
    public class DeleteFile
    {
        /// <summary>
        /// With the filter below, IOExceptions 1 to 9 are retried and the tenth propagates: at most
        /// ten delete calls and nine seconds of waiting.
        /// </summary>
        private const int MaxAttempts = 10;

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DeleteFile(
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
        /// The outer try covers the whole loop, so an UnauthorizedAccessException on any attempt
        /// stops at once, without a retry, and becomes UnauthorizedAccess.
        /// </summary>
        private void Execute(Path path)
        {
            try
            {
                bool isExecutingDone = false;
                int attempts = 0;
                // A file that stays locked is retried until MaxAttempts; then the last
                // IOException escapes.
                do
                {
                    try
                    {
                        System.IO.File.Delete((string) path);
                        isExecutingDone = true;
                    }
                    catch (System.IO.DirectoryNotFoundException e)
                    {
                        // Both not-found exceptions map to the same NotExistingFile carrying the
                        // path. Both derive from IOException, so these clauses must stay above the
                        // filtered IOException clause, or a missing file or folder would be
                        // retried until MaxAttempts.
                        throw new NotExistingFile(path, e);
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        throw new NotExistingFile(path, e);
                    }
                    catch (System.IO.IOException e) when (++attempts < MaxAttempts)
                    {
                        // The counter moves only inside the filter, once per IOException; when it
                        // reaches MaxAttempts the filter is false and the exception leaves Execute
                        // uncaught.
                        LogWarning("Retrying in 1 second...", e);
                        System.Threading.Thread.Sleep(1000);
                    }
                } while (!isExecutingDone);
            }
            catch (System.UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccess(e);
            }
        }

        /// <summary>
        /// Returns null whenever it does not throw. Arg.IsValid runs outside the try, so its
        /// failure is neither logged nor wrapped. An exception thrown by a handler leaves from
        /// inside its catch block and skips the later clauses.
        /// </summary>
        private object DelegateExecute(
            Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile)
        {
            Arg.IsValid(path, "path");
            
            try
            {
                Execute(path);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    onUnauthorizedAccess.Invoke(e);
                    return null;
                }
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }
                else
                {
                    onNotExistingFile.Invoke(e);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Reached, for example, by the tenth IOException from the retry loop, which
                // callers then see as FunctionFatalError.
                LogError("DeleteFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DeleteFileDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DeleteFileDelegate"/> delegate wrapping this class method.</returns>
        public DeleteFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
                new DeleteFile(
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
