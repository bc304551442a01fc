/*
 * Deletes whatever exists at an application path, whether a directory or a file. Execute calls the
 * directory-if-exists delegate first and the file-if-exists delegate second. Each of those
 * tolerates its own missing-target case, so a path holding only one kind of entry deletes that
 * one, and a path holding neither does nothing. Errors from either step go through
 * DelegateExecute's shared mapping, and the container exposes the object only as a
 * DeleteAppFileOrDirDelegate.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DeleteAppFileOrDir
    {
        public DeleteAppDirIfExistsDelegate DeleteAppDirIfExists { get; }

        public DeleteAppFileIfExistsDelegate DeleteAppFileIfExists { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Both delete delegates and the three logging delegates must be non-null. A missing
        /// registration fails here at resolve time.
        /// </summary>
        public DeleteAppFileOrDir(
            DeleteAppDirIfExistsDelegate deleteAppDirIfExists,
            DeleteAppFileIfExistsDelegate deleteAppFileIfExists,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion
        )
        {
            // This validation has to be done in constructors, not in Execute method
            Assert.IsNotNull(deleteAppDirIfExists);
            Assert.IsNotNull(deleteAppFileIfExists);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppDirIfExists = deleteAppDirIfExists;

            DeleteAppFileIfExists = deleteAppFileIfExists;

            Log = log;

            BeginLogRegion = beginLogRegion;

            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppPath path)
        {
            // The directory step runs first. If it throws, the file step below is skipped and the
            // exception goes to DelegateExecute.
            DeleteAppDirIfExists(
                app,
                path,
                null
            );

            // This runs even when the directory step has deleted something. For a path that was a
            // directory, the file step is expected to find no file entry and return quietly.
            DeleteAppFileIfExists(
                app,
                path,
                null
            );
        }

        /// <summary>
        /// Both inner calls receive null handlers, so an UnauthorizedAccess from either one is
        /// routed only by the onUnauthorizedAccess given here. Null is returned whenever the method
        /// completes.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess
        )
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(path, "path");
            // This validation has to be done in DelegateExecute
            // because it validates parameters that the user has given.

            try
            {
                Execute(
                    app,
                    path
                );

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // Rethrowing keeps the original exception type when the caller supplied no
                // handler.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("DeleteAppFileOrDir has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from either inner delegate is logged here and rethrown as
                // is, so the caller sees one wrapper rather than nested ones.
                LogError("DeleteAppFileOrDir failed due to other function failure.");
                throw;
            }
            catch (System.Exception e)
            {
                // Any other exception, including one thrown by the caller's handler, is logged
                // with details and wrapped in FunctionFatalError.
                LogError("DeleteAppFileOrDir finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppFileOrDirDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registering the factory's return value makes the delegate type the service, and both
        /// inner delete delegates must also be resolvable from the container.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) =>
                {
                    var obj = new DeleteAppFileOrDir(
                        context.Resolve<DeleteAppDirIfExistsDelegate>(),
                        context.Resolve<DeleteAppFileIfExistsDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );

                    return obj.GetDelegate();
                }
            );
        }

        // Log helper methods

        private void LogTrace(string message, System.Exception exception = null)
        {
            // Each helper packs the message, a fixed severity and an optional exception into a
            // LogMessage for the injected Log delegate.
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, System.Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
