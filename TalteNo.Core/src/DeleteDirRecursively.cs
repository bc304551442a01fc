/*
 * Removes a directory and all of its contents through a delegate that the container hands out.
 * Execute makes the platform call inside a retry loop. DelegateExecute validates the path and
 * passes NotExistingDir or UnauthorizedAccess to the caller's handlers, or rethrows them when no
 * handler is given. It logs and wraps every other failure in FunctionFatalError.
 * RegisterInContainer builds an instance from the container's three logging delegates, so other
 * functions, such as DeleteDirRecursivelyIfExists, can resolve DeleteDirRecursivelyDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Deletes a directory tree, retrying every second, up to MaxAttempts times, while it is
    /// locked, and maps platform errors to NotExistingDir or UnauthorizedAccess for callers to
    /// handle.
    /// </summary>
    public class DeleteDirRecursively
    {
        /// <summary>
        /// Every IOException counts, the first included: attempts 1 to 9 pass the retry filter, so
        /// at most ten delete calls and nine one-second waits happen before the tenth IOException
        /// propagates.
        /// </summary>
        private const int MaxAttempts = 10;

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DeleteDirRecursively(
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
        /// The outer try encloses the whole loop, so an UnauthorizedAccessException on any attempt
        /// ends the loop at once, without a retry.
        /// </summary>
        private void Execute(Path path)
        {
            try
            {
                bool isExecutingDone = false;
                int attempts = 0;
                // A directory that stays locked keeps this loop running, one warning and one
                // second per attempt, until MaxAttempts; then the last IOException escapes.
                do
                {
                    try
                    {
                        // Passing true removes every file and subdirectory; without it a non-empty
                        // directory raises IOException, which this loop would retry in vain.
                        System.IO.Directory.Delete((string) path, true);
                        isExecutingDone = true;
                    }
                    catch (System.IO.DirectoryNotFoundException e)
                    {
                        // DirectoryNotFoundException derives from IOException, so this clause must
                        // stay above the filtered IOException clause; below it, a missing
                        // directory would be retried like a locked one.
                        throw new NotExistingDir(path, e);
                    }
                    catch (System.IO.IOException e) when (++attempts < MaxAttempts)
                    {
                        // The counter moves only inside the filter. Once it reaches MaxAttempts
                        // the filter is false, and the exception leaves Execute for the general
                        // handler in DelegateExecute.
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
        /// Returns null whenever it does not throw. Arg.IsValid runs outside the try, so a failure
        /// there is neither logged nor wrapped. An exception thrown by a handler leaves from inside
        /// its catch block and skips the later clauses.
        /// </summary>
        private object DelegateExecute(
            Path path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingDir> onNotExistingDir)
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
            catch (NotExistingDir e)
            {
                if (onNotExistingDir == null)
                {
                    throw;
                }
                else
                {
                    onNotExistingDir.Invoke(e);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeleteDirRecursively has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeleteDirRecursively failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Reached, for instance, by the tenth IOException from the retry loop; it is
                // logged with its details and wrapped, so callers see FunctionFatalError.
                LogError("DeleteDirRecursively finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns class method wrapped in <see cref="DeleteDirRecursivelyDelegate"/> delegate.
        /// </summary>
        /// <returns><see cref="DeleteDirRecursivelyDelegate"/> delegate wrapping this class method.</returns>
        public DeleteDirRecursivelyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac takes the service type from the lambda's return type, so this registers
            // DeleteDirRecursivelyDelegate; by default each resolution builds a new instance.
            builder.Register(context =>
                new DeleteDirRecursively(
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
