/*
 * Answers whether an app is installed by asking the version-id delegate for the app and checking
 * whether the id it returns is non-null. The delegate from GetDelegate checks the app argument and
 * then runs Execute. It then sorts exceptions: the two root-dir failures go to optional caller
 * handlers, cancellation and FunctionFatalError are logged and rethrown, and anything else is
 * logged and wrapped. The instance holds only delegates set once in the constructor, so repeated
 * calls share no changing state.
 */
namespace TalteNo.Apps
{
    using System;
    using Autofac;
    using TalteNo.Core.CSharp;

    /// <summary>
    /// Treats an app as installed exactly when an installed version id can be found for it.
    /// </summary>
    public class IsAppInstalled
    {


        /// <summary>
        /// Any non-null id counts as installed, whatever its value, while a null id gives false
        /// without any handler being involved.
        /// </summary>
        private bool Execute(App app)
        {
            // Both handlers are passed as null, so root-dir failures reach DelegateExecute, where
            // the caller's handlers can deal with them.
            return this.GetAppInstalledVersionId(app, null, null) != null;
        }

        /// <summary>
        /// The check's whole answer comes from this injected delegate.
        /// </summary>
        public GetAppInstalledVersionIdDelegate GetAppInstalledVersionId { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public IsAppInstalled(GetAppInstalledVersionIdDelegate getAppInstalledVersionId, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            {
                // Null dependencies are rejected at construction, so later calls through these
                // properties need no null checks.
                Assert.IsNotNull(getAppInstalledVersionId);
                Assert.IsNotNull(log);
                Assert.IsNotNull(beginLogRegion);
                Assert.IsNotNull(endLogRegion);
            }
            GetAppInstalledVersionId = getAppInstalledVersionId;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A missing or inaccessible app root dir goes to the matching handler when one is given,
        /// and is rethrown otherwise.
        /// </summary>
        private bool DelegateExecute(App app, HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // This check sits outside the try, so a null app is reported by Arg directly rather
            // than logged and wrapped as FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist e)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }

                // The handler's return value becomes the answer. A result that is not a bool makes
                // the cast throw. Because that throw happens inside a catch block, it leaves the
                // method as it is and is not handled by the clauses below.
                object result = onAppRootDirDoesNotExist(e);
                // A null handler result means "not installed".
                return result == null ? false : (bool)result;
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                object result = onUnauthorizedAccessToAppRootDir(e);
                // This uses the same mapping as the clause above: null gives false, and a bool is
                // returned as it is.
                return result == null ? false : (bool)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level rather than as an error. The bare throw
                // keeps the original exception and its stack trace.
                LogInfo("IsAppInstalled has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // This clause comes before the general one, so an error that a callee has already
                // wrapped is not wrapped a second time.
                LogError("IsAppInstalled failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // Any exception not matched above is logged with its details and wrapped as
                // FunctionFatalError, so callers see a single type for unforeseen failures.
                LogError("IsAppInstalled finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public IsAppInstalledDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Each resolve of IsAppInstalledDelegate builds a new instance from the container's
            // GetAppInstalledVersionIdDelegate and the three logging delegates.
            builder.Register(context => new IsAppInstalled(context.Resolve<GetAppInstalledVersionIdDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper packs the message and the optional exception into a LogMessage with its own
        /// level and passes it to the injected Log delegate.
        /// </summary>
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
