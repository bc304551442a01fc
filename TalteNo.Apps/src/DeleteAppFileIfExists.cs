/*
 * Deletes an application file and treats a file that does not exist as success. Execute calls the
 * injected DeleteAppFileDelegate with a handler that swallows NotExistingAppFile. When that
 * delegate is DeleteAppFile's, this covers both a missing entry and a path that names a directory.
 * DelegateExecute adds argument checks and the shared exception mapping, and RegisterInContainer
 * exposes the object only as a DeleteAppFileIfExistsDelegate.
 */
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DeleteAppFileIfExists
    {
        public DeleteAppFileDelegate DeleteAppFile { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All four dependencies must be non-null, and the check runs once at construction rather
        /// than on every call.
        /// </summary>
        public DeleteAppFileIfExists(
            DeleteAppFileDelegate deleteAppFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion
        )
        {
            // This validation has to be done in constructors, not in Execute method
            Assert.IsNotNull(deleteAppFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppFile = deleteAppFile;

            Log = log;

            BeginLogRegion = beginLogRegion;

            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppPath path)
        {
            // The null handler lets UnauthorizedAccess from the file delete reach this class's
            // DelegateExecute, where the caller's handler decides.
            DeleteAppFile(
                app,
                path,
                null,
                (NotExistingAppFile e) =>
                {
                    // Returning swallows the not-found case only. Other failures from
                    // DeleteAppFile, such as FunctionFatalError, still propagate.
                    return;
                }
            );
        }

        /// <summary>
        /// Returns null in every completed case. The specific catch clauses must stay ahead of the
        /// System.Exception clause, which wraps everything else.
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
                // With no caller handler, the UnauthorizedAccess is rethrown with its original
                // type and stack.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);

                return null;
            }
            catch (System.OperationCanceledException)
            {
                LogInfo("DeleteAppFileIfExists has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An already wrapped FunctionFatalError, for example from the inner DeleteAppFile,
                // is logged and rethrown without further wrapping.
                LogError("DeleteAppFileIfExists failed due to other function failure.");
                throw;
            }
            catch (System.Exception e)
            {
                LogError("DeleteAppFileIfExists finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public DeleteAppFileIfExistsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registered by the factory's return type, the delegate. Resolving it also resolves
        /// DeleteAppFileDelegate, so DeleteAppFile or another provider of that delegate must be
        /// registered.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(
                (context) =>
                {
                    var obj = new DeleteAppFileIfExists(
                        context.Resolve<DeleteAppFileDelegate>(),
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
            // Each helper builds a LogMessage with a fixed severity and the optional exception,
            // then passes it to the injected Log delegate.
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
