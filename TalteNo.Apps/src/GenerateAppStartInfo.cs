/*
 * Assembles what is needed to start an app by calling the injected FindAppStartExecutablePath and
 * GenerateAppStartExecutableArgs delegates and combining their results into an AppStartInfo. The
 * executable path is looked up first, and the arguments are generated only when a path was found.
 * A missing path makes the whole result null. DelegateExecute wraps this in logging, a log region
 * and exception translation. RegisterInContainer registers GetDelegate's result with Autofac as a
 * GenerateAppStartInfoDelegate.
 */
namespace TalteNo.Apps
{
    using Autofac;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public delegate AppStartInfo? GenerateAppStartInfoDelegate(
        App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess);

    public class GenerateAppStartInfo
    {
        private AppStartInfo? Execute(App app)
        {
            // Null is passed as the UnauthorizedAccess handler. With the wrappers registered in
            // this namespace, that error is rethrown and reaches this class's own
            // UnauthorizedAccess catch. A FunctionFatalError from either call passes the matching
            // catch unchanged instead of being wrapped twice.
            var appStartExecutablePath = FindAppStartExecutablePath(app, null);

            if (appStartExecutablePath != null)
            {
                var appStartExecutableArgs = GenerateAppStartExecutableArgs(app, null);

                // The arguments may be null, for instance on platforms other than Linux64 and
                // Osx64. In that case a found path still yields an AppStartInfo with null
                // arguments.
                return new AppStartInfo(appStartExecutablePath.Value, appStartExecutableArgs);
            }

            return null;
        }

        public GenerateAppStartExecutableArgsDelegate GenerateAppStartExecutableArgs { get; }
        
        public FindAppStartExecutablePathDelegate FindAppStartExecutablePath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GenerateAppStartInfo(
            GenerateAppStartExecutableArgsDelegate generateAppStartExecutableArgs,
            FindAppStartExecutablePathDelegate findAppStartExecutablePath,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(generateAppStartExecutableArgs);
            Assert.IsNotNull(findAppStartExecutablePath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GenerateAppStartExecutableArgs = generateAppStartExecutableArgs;
            FindAppStartExecutablePath = findAppStartExecutablePath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The app check runs outside the try. Each catch closes the log region. UnauthorizedAccess
        /// uses the caller's handler or is rethrown if there is none. Cancellation and
        /// FunctionFatalError are rethrown as they are, and any other exception becomes a new
        /// FunctionFatalError.
        /// </summary>
        private AppStartInfo? DelegateExecute(
            App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            LogInfo("Executing GenerateAppStartInfo...");
            LogTrace("app = " + app);

            try
            {
                BeginLogRegion(true);

                AppStartInfo? result = Execute(app);

                EndLogRegion(true);

                LogTrace("result = " + result);

                LogInfo("GenerateAppStartInfo finished: success.");

                return result;
            }
            catch (UnauthorizedAccess exception)
            {
                EndLogRegion(true);

                LogInfo("GenerateAppStartInfo finished: UnauthorizedAccess.");

                if(onUnauthorizedAccess == null) throw;
        
                return (AppStartInfo?) onUnauthorizedAccess(exception);
            }
            catch (System.OperationCanceledException)
            {
                EndLogRegion(true);
                LogInfo("GenerateAppStartInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                EndLogRegion(true);
                LogError("GenerateAppStartInfo failed due to other function failure.");
                throw;
            }
            catch (System.Exception exception)
            {
                EndLogRegion(true);
                LogError("GenerateAppStartInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GenerateAppStartInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Resolving this needs both delegates that the other two functions register, plus the
        /// three logging delegates. The bound delegate, not the class, is what gets registered.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GenerateAppStartInfo( 
                context.Resolve<GenerateAppStartExecutableArgsDelegate>(),
                context.Resolve<FindAppStartExecutablePathDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
        }

        /// <summary>
        /// Each helper builds a LogMessage at its level from the message and optional exception and
        /// passes it to the injected Log delegate.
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
