/*
 * Returns the id of the app version installed in the app's root directory, or null when the app
 * info carries none, offered as a GetAppInstalledVersionIdDelegate registered with Autofac.
 * Execute first checks that the root directory exists, then reads the app info through the
 * injected GetAppInfo delegate and returns its InstalledVersionId. The two failure paths become
 * AppRootDirDoesNotExist and UnauthorizedAccessToAppRootDir, which DelegateExecute can hand to
 * optional caller handlers. Cancellation and FunctionFatalError are logged and rethrown, and
 * anything else is wrapped in FunctionFatalError.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

#nullable enable

namespace TalteNo.Apps
{
    /// <summary>
    /// Returns an app installed version id.
    /// </summary>
    public class GetAppInstalledVersionId
    {
        /// <summary>
        /// Gets a function that returns a value specifying whether a directory in which a application is installed exists.
        /// </summary>
        public DoesAppRootDirExistDelegate DoesAppRootDirExist {  get; }
        
        /// <summary>
        /// Gets app info provider.
        /// </summary>
        public GetAppInfoDelegate GetAppInfo {  get; }

        /// <summary>
        /// Gets a logging function.
        /// </summary>
        public LogDelegate Log {  get; }

        /// <summary>
        /// Gets an opening log region function.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion {  get; }

        /// <summary>
        /// Gets an closing log region function.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion {  get; }

        public GetAppInstalledVersionId([NotNull] DoesAppRootDirExistDelegate doesAppRootDirExist, [NotNull] GetAppInfoDelegate getAppInfo, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            GetAppInfo = getAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        [CanBeNull]
        private AppVersionId? Execute(App app)
        {
            // The existence check runs first, so a missing root directory is reported as
            // AppRootDirDoesNotExist rather than as a failure while reading app info.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }
            
            // The handler throws instead of returning a value, which converts UnauthorizedAccess
            // into UnauthorizedAccessToAppRootDir. With GetAppInfo's DelegateExecute it is thrown
            // inside that method's catch, so it arrives here unwrapped and reaches the matching
            // catch below. Other GetAppInfo failures arrive as FunctionFatalError.
            return GetAppInfo(app, onUnauthorizedAccess: e => throw new UnauthorizedAccessToAppRootDir()).InstalledVersionId;
        }

        /// <summary>
        /// Returns app installed version id.
        /// </summary>
        /// <returns>Returns an id of version of the app installed in the specified directory.
        /// Returns null if app is not installed.</returns>
        [CanBeNull]
        private AppVersionId? DelegateExecute([NotNull] App app,
            [CanBeNull] HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            [CanBeNull] HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // Checked before the try, so a failed argument check is not logged or wrapped.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                AppVersionId? result = Execute(app);

                return result;
            }
            catch (AppRootDirDoesNotExist ex)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    // Without a handler the exception is rethrown unchanged to the caller.
                    throw;
                }

                object? handlerResult = onAppRootDirDoesNotExist(ex);
                // A null handler result returns null, the same value used for an app that is not
                // installed; any other value is cast to AppVersionId.
                return handlerResult == null ? default(AppVersionId?) : (AppVersionId?) handlerResult;
            }
            catch (UnauthorizedAccessToAppRootDir ex)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                object? handlerResult = onUnauthorizedAccessToAppRootDir(ex);
                // Applies the same null and cast rule to the access handler.
                return handlerResult == null ? default(AppVersionId?) : (AppVersionId?) handlerResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info and rethrown unchanged.
                LogInfo($"{nameof(GetAppInstalledVersionId)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Returned by either errorHandlers.
            {
                // This includes GetAppInfo failures it already wrapped as FunctionFatalError. They
                // are logged again here at Error and rethrown without another wrap.
                LogError($"{nameof(GetAppInstalledVersionId)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppInstalledVersionId)} finished with fatal error.", ex);
                // Any other exception is logged and wrapped in FunctionFatalError.
                throw new FunctionFatalError(ex);
            }
        }

        [CanBeNull]
        public GetAppInstalledVersionIdDelegate GetDelegate()
        {
            // Returns a delegate bound to this instance, so each call uses the collaborators
            // passed to the constructor.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolve builds a new instance and wires in whatever GetAppInfoDelegate the
            // container supplies.
            builder.Register(context =>
            {
                var sample = new GetAppInstalledVersionId(
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return sample.GetDelegate();
            });
        }

        /// <summary>
        /// The helpers differ only in the LogMessageType given to Log with the message and optional
        /// exception.
        /// </summary>
        private void LogTrace(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
