/*
 * Finds the file that starts an app on the current platform. It lists the app's file paths through
 * one injected delegate and returns the first path that a second delegate reports as executable
 * here, or null if there is none. DelegateExecute wraps that search with logging, a log region and
 * exception translation. GetDelegate exposes the wrapper as a FindAppStartExecutablePathDelegate,
 * which RegisterInContainer registers with Autofac.
 */
namespace TalteNo.Apps
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;
    using TalteNo.Core.IO;
    using Autofac;
    
    public delegate AppPath? FindAppStartExecutablePathDelegate(
        App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);

    public class FindAppStartExecutablePath
    {
        /// <summary>
        /// Paths are checked in the order GetAppFilePaths returns them, and the search stops at the
        /// first match. For example, with paths [a, b, c] where b and c are both executable, b is
        /// returned. An empty list or no match gives null. Null is passed as the UnauthorizedAccess
        /// handler to both calls, so neither call gets a way to turn that error into a value.
        /// </summary>
        private AppPath? Execute(App app)
        {
            ImmutableArray<AppPath> appFilePaths = GetAppFilePaths(app, null);

            foreach (AppPath path in appFilePaths)
            {
                // A listed file that turns out not to exist is treated as unexpected. The handler
                // throws UnpredictedException instead of skipping the path, so the search ends in
                // DelegateExecute's catch clauses.
                if (IsAppFileCurrentPlatformExecutable(app, path, null, (NotExistingAppFile e) =>
                {
                    throw new UnpredictedException(e);
                }))
                {
                    return path;
                }
            }

            return null;
        }

        public GetAppFilePathsDelegate GetAppFilePaths { get; }

        public IsAppFileCurrentPlatformExecutableDelegate IsAppFileCurrentPlatformExecutable { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public FindAppStartExecutablePath(
            GetAppFilePathsDelegate getAppFilePaths,
            IsAppFileCurrentPlatformExecutableDelegate isAppFileCurrentPlatformExecutable,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppFilePaths);
            Assert.IsNotNull(isAppFileCurrentPlatformExecutable);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppFilePaths = getAppFilePaths;
            IsAppFileCurrentPlatformExecutable = isAppFileCurrentPlatformExecutable;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The argument check runs before the try, so a null app is neither logged as a failure nor
        /// wrapped. There is no finally, so each exit closes the log region itself.
        /// UnauthorizedAccess goes to the caller's handler, whose value replaces the result, and is
        /// rethrown when no handler is given. Cancellation and FunctionFatalError from inner
        /// functions are rethrown unchanged. Anything else is logged and wrapped in a new
        /// FunctionFatalError.
        /// </summary>
        private AppPath? DelegateExecute(
            App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            LogInfo("Executing FindAppStartExecutablePath...");
            LogTrace("app = " + app);

            try
            {
                BeginLogRegion(true);

                AppPath? result = Execute(app);

                EndLogRegion(true);

                LogTrace("result = " + result);

                LogInfo("FindAppStartExecutablePath finished: success.");

                return result;
            }
            catch (UnauthorizedAccess exception)
            {
                EndLogRegion(true);

                LogInfo("FindAppStartExecutablePath finished: UnauthorizedAccess.");

                if (onUnauthorizedAccess == null) throw;

                return (AppPath?) onUnauthorizedAccess(exception);
            }
            catch (System.OperationCanceledException)
            {
                EndLogRegion(true);
                LogInfo("FindAppStartExecutablePath has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                EndLogRegion(true);
                LogError("FindAppStartExecutablePath failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                EndLogRegion(true);
                LogError("FindAppStartExecutablePath finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public FindAppStartExecutablePathDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// This registers the bound delegate, not the class, so consumers resolve
        /// FindAppStartExecutablePathDelegate. The five dependencies are resolved from the
        /// container when the lambda runs.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new FindAppStartExecutablePath(
                context.Resolve<GetAppFilePathsDelegate>(),
                context.Resolve<IsAppFileCurrentPlatformExecutableDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and the optional exception in a LogMessage of its own
        /// level and hands it to the injected Log delegate.
        /// </summary>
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
