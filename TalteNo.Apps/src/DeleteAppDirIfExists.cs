/*
 * Deletes an application directory and treats a directory that is already missing as success.
 * RegisterInContainer builds the object from container-resolved delegates and registers only its
 * bound DelegateExecute method. Callers invoke that delegate, which checks the arguments, runs
 * Execute, and maps each failure to a handler call, a logged rethrow or a FunctionFatalError.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DeleteAppDirIfExists
    {
        public DeleteAppDirDelegate DeleteAppDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All four dependencies are required. A null one fails here, at construction or resolve
        /// time, before any delete can run.
        /// </summary>
        public DeleteAppDirIfExists(
            DeleteAppDirDelegate deleteAppDir,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion
        )
        {
            // This validation has to be done in constructors, not in Execute method
            Assert.IsNotNull(deleteAppDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppDir = deleteAppDir;

            Log = log;

            BeginLogRegion = beginLogRegion;

            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppPath path)
        {
            // The null leaves UnauthorizedAccess unhandled at this level, so it propagates to
            // DelegateExecute and the caller's handler.
            DeleteAppDir(
                app,
                path,
                null,
                (NotExistingAppDir e) =>
                {
                    // Returning normally turns a missing directory into a silent no-op, so calling
                    // this twice on the same path is harmless.
                    return;
                }
            );
        }

        /// <summary>
        /// Returns null in every completed case, whether the call succeeded or an
        /// UnauthorizedAccess was handled. The specific catch clauses must stay ahead of the
        /// general System.Exception one.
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
                // Without a caller handler, the original exception is rethrown unchanged so outer
                // layers can still catch it by type.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("DeleteAppDirIfExists has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested call is already wrapped, so it is logged and
                // rethrown as is rather than wrapped twice below.
                LogError("DeleteAppDirIfExists failed due to other function failure.");
                throw;
            }
            catch (System.Exception e)
            {
                // Any other failure is logged with its details and reaches callers as
                // FunctionFatalError.
                LogError("DeleteAppDirIfExists finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppDirIfExistsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Autofac registers this by the factory's return type, the delegate, so consumers depend
        /// on DeleteAppDirIfExistsDelegate, not on this class.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) =>
                {
                    var obj = new DeleteAppDirIfExists(
                        context.Resolve<DeleteAppDirDelegate>(),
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
