using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Provides functionality to get TalteNo application's last files operation task state.
    /// </summary>
    public class GetAppLastFilesOperationTaskState
    {
        /// <summary>
        /// Gets last files operation task state of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <returns>Last files operation task state or null if files operation task state has not been set for TalteNo application.</returns>
        /// <exception cref="AppRootDirDoesNotExist">Root directory of the provided application does not exist.</exception>
        /// <exception cref="UnauthorizedAccessToAppRootDir">No access to root directory of the provided application.</exception>
        private AppLastFilesOperationTaskState? Execute(App app)
        {
            // The existence check runs before reading app info, so a missing folder is reported as
            // AppRootDirDoesNotExist and never reaches the access-error callback given to
            // GetAppInfo.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            // GetAppInfo's error callback is made to throw, so any access failure it reports
            // leaves as UnauthorizedAccessToAppRootDir and is caught by DelegateExecute's matching
            // handler, not wrapped as fatal.
            return GetAppInfo(app, e => { throw new UnauthorizedAccessToAppRootDir(); })
                .LastFilesOperationTaskState;
        }

        /// <summary>
        /// Delegate. Does application's root directory exists delegate.
        /// </summary>
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        /// <summary>
        /// Delegate. Gets application info delegate.
        /// </summary>
        public GetAppInfoDelegate GetAppInfo { get; }

        /// <summary>
        /// Logs the specified message.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Begins the log region.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Ends the log region.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="GetAppLastFilesOperationTaskState"/> class.
        /// </summary>
        /// <param name="doesAppRootDirExist">The does app root dir exist.</param>
        /// <param name="getAppInfo">The get app info.</param>
        /// <param name="log">The log.</param>
        /// <param name="beginLogRegion">The begin log region.</param>
        /// <param name="endLogRegion">The end log region.</param>
        public GetAppLastFilesOperationTaskState(DoesAppRootDirExistDelegate doesAppRootDirExist,
            GetAppInfoDelegate getAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All five dependencies are checked at construction, so a wrongly wired container
            // fails here and not on first call.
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

        /// <summary>
        /// Tries to get last files operation task state of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="onAppRootDirDoesNotExist">On application's root directory does not exists.</param>
        /// <param name="onUnauthorizedAccessToAppRootDir">On no access to application's root directory.</param>
        /// <returns>Last files operation task state of TalteNo application or null if files operation task state has not been set for TalteNo application.</returns>
        /// <exception cref="System.OperationCanceledException">Thrown when function has been canceled.</exception>
        /// <exception cref="FunctionFatalError">Thrown when fatal error occurs.</exception>
        private AppLastFilesOperationTaskState? DelegateExecute(App app,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // The app argument is checked outside the try block, so a null app escapes as the
            // argument error itself and is not wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist exception)
            {
                // A null handler means the caller wants the exception; otherwise the handler's
                // return value becomes the result, cast to the nullable state type.
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                else
                {
                    return (AppLastFilesOperationTaskState?)onAppRootDirDoesNotExist(exception);
                }
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                else
                {
                    return (AppLastFilesOperationTaskState?)onUnauthorizedAccessToAppRootDir(exception);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unchanged, so callers still
                // see OperationCanceledException.
                LogInfo("GetAppLastFilesOperationTaskState has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // FunctionFatalError already came from a failed inner function, so it is rethrown
                // as is rather than wrapped a second time.
                LogError("GetAppLastFilesOperationTaskState failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped, so callers only ever
                // see the documented exception types.
                LogError("GetAppLastFilesOperationTaskState finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Gets this instance delegate.
        /// </summary>
        public GetAppLastFilesOperationTaskStateDelegate GetDelegate()
        {
            // The private DelegateExecute is exposed only through this delegate, which is what the
            // container hands out.
            return DelegateExecute;
        }

        /// <summary>
        /// Registers instance in container.
        /// </summary>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            // The container registers the delegate, not the instance, so consumers depend on
            // GetAppLastFilesOperationTaskStateDelegate only.
            builder.Register(context => new GetAppLastFilesOperationTaskState(
                doesAppRootDirExist: context.Resolve<DoesAppRootDirExistDelegate>(),
                getAppInfo: context.Resolve<GetAppInfoDelegate>(),
                log: context.Resolve<LogDelegate>(),
                beginLogRegion: context.Resolve<BeginLogRegionDelegate>(),
                endLogRegion: context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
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
