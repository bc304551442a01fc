/*
 * Deletes whatever file or directory tree sits at a validated path and exposes this through a
 * delegate registered with Autofac. A caller invokes the delegate, which checks the path and then
 * runs the retrying delete. It then turns failures into the library's exception types. Access
 * denial goes to an optional handler or is rethrown. Cancellation and earlier function failures
 * are logged and rethrown. Any other exception is logged and wrapped as a fatal function error.
 * The logging delegates passed to the constructor are the only shared state.
 */
using TalteNo.Core.CSharp;
using System;
using Autofac;
using System.IO;
using System.Threading;

namespace TalteNo.Core.IO {

    /// <summary>
    /// Removes a file or directory tree at a path, retrying every second, up to MaxAttempts times,
    /// while the deletion fails with an IO error such as a lock.
    /// </summary>
    public class MoveDirOrFileToSafePlace {
        /// <summary>
        /// This counts total attempts, not retries. Failures one to nine each sleep one second, so
        /// a path that stays locked waits about nine seconds before the tenth IOException escapes.
        /// </summary>
        private const int MaxAttempts = 10;

        void Execute(Path path) {
            try {
                bool moved = false;
                int attempts = 0;
                // A file that stays locked keeps this call looping until MaxAttempts; then the
                // last IOException escapes. A path that is neither a file nor a directory counts
                // as done on the first pass.
                do {
                    try {
                        // Both checks run in turn, so whichever kind of entry exists is removed,
                        // and the recursive flag also deletes a directory's contents.
                        if (new FileInfo(path).Exists) {
                            File.Delete(path);
                        }
                        if (new DirectoryInfo(path).Exists) {
                            Directory.Delete(path, true);
                        }
                        moved = true;
                    } catch (IOException exception) when (++attempts < MaxAttempts) {
                        LogWarning("Retrying in 1 second...", exception);
                        Thread.Sleep(1000);
                    }
                } while (!moved);
            } catch (UnauthorizedAccessException exception) {
                // Wrapping the error lets DelegateExecute send access denial to its handler
                // instead of treating it as fatal.
                throw new UnauthorizedAccess(exception);
            }
        }

        public LogDelegate Log {
            get;
        }

        public BeginLogRegionDelegate BeginLogRegion {
            get;
        }

        public EndLogRegionDelegate EndLogRegion {
            get;
        }

        public MoveDirOrFileToSafePlace(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion) {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        object DelegateExecute(Path path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess) {
            Arg.IsValid(path, nameof(path));
            try {
                Execute(path);
                return null;
            } catch (UnauthorizedAccess exception) {
                // Without a handler, the access error propagates unchanged instead of becoming
                // FunctionFatalError.
                if (onUnauthorizedAccess == null) { throw; }
                onUnauthorizedAccess(exception);
                return null;
            } catch (OperationCanceledException) {
                LogInfo("MoveDirOrFileToSafePlace has been cancelled.");
                throw;
            } catch (FunctionFatalError) {
                LogError("MoveDirOrFileToSafePlace failed due to other function failure.");
                throw;
            } catch (Exception exception) {
                LogError("MoveDirOrFileToSafePlace finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public MoveDirOrFileToSafePlaceDelegate GetDelegate() {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder) {
            // Each resolution builds a fresh instance from the container's logging delegates. The
            // delegate it returns, not the class, is what gets registered as the service.
            builder.Register(context =>
            {
                var service = new MoveDirOrFileToSafePlace(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
                   );
                return service.GetDelegate();
            });
        }

        void LogTrace(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
