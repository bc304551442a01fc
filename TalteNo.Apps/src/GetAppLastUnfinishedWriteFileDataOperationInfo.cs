using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Provides functionality to get TalteNo application's last unfinished write file data operation info.
    /// </summary>
    public class GetAppLastUnfinishedWriteFileDataOperationInfo
    {
        /// <summary>
        /// Gets last unfinished write file data operation info of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <returns>Last unfinished write file data operation info or null if no unfinished operation has been set for TalteNo application.</returns>
        /// <exception cref="AppRootDirDoesNotExist">Root directory of the provided application does not exist.</exception>
        /// <exception cref="UnauthorizedAccessToAppRootDir">No access to root directory of the provided application.</exception>
        private AppLastUnfinishedWriteFileDataOperationInfo? Execute(App app)
        {
            // This order matters: a missing root folder must be reported before GetAppInfo tries
            // to read it and fails with an access error.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The throwing callback maps GetAppInfo's access failures to
            // UnauthorizedAccessToAppRootDir so the caller's handler for that case can run.
            return GetAppInfo(app, e => { throw new UnauthorizedAccessToAppRootDir(); })
                .LastUnfinishedWriteFileDataOperationInfo;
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
        /// Creates a new instance of the <see cref="GetAppLastUnfinishedWriteFileDataOperationInfo"/> class.
        /// </summary>
        /// <param name="doesAppRootDirExist">The does app root dir exist.</param>
        /// <param name="getAppInfo">The get app info.</param>
        /// <param name="log">The log.</param>
        /// <param name="beginLogRegion">The begin log region.</param>
        /// <param name="endLogRegion">The end log region.</param>
        public GetAppLastUnfinishedWriteFileDataOperationInfo(DoesAppRootDirExistDelegate doesAppRootDirExist,
            GetAppInfoDelegate getAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Every dependency is required, even the log region delegates this class never calls.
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
        /// Tries to get last unfinished write file data operation info of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="onAppRootDirDoesNotExist">On application's root directory does not exists.</param>
        /// <param name="onUnauthorizedAccessToAppRootDir">On no access to application's root directory.</param>
        /// <returns>Last unfinished write file data operation info or null if no unfinished operation has been set for TalteNo application.</returns>
        /// <exception cref="System.OperationCanceledException">Thrown when function has been canceled.</exception>
        /// <exception cref="FunctionFatalError">Thrown when fatal error occurs.</exception>
        private AppLastUnfinishedWriteFileDataOperationInfo? DelegateExecute(App app,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // Checked outside the try block, so argument errors are not wrapped as fatal.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist exception)
            {
                // A null handler rethrows; otherwise the handler decides the returned value, cast
                // to the nullable info type.
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                else
                {
                    return (AppLastUnfinishedWriteFileDataOperationInfo?)onAppRootDirDoesNotExist(exception);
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
                    return (AppLastUnfinishedWriteFileDataOperationInfo?)onUnauthorizedAccessToAppRootDir(exception);
                }
            }
            catch (OperationCanceledException)
            {
                // Logged as info and rethrown, so cancellation is not treated as a failure.
                LogInfo("GetAppLastUnfinishedWriteFileDataOperationInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already a wrapped failure from another function; rethrown as is to avoid double
                // wrapping.
                LogError("GetAppLastUnfinishedWriteFileDataOperationInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // All remaining exceptions are logged with their details and wrapped in
                // FunctionFatalError.
                LogError("GetAppLastUnfinishedWriteFileDataOperationInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Gets this instance delegate.
        /// </summary>
        public GetAppLastUnfinishedWriteFileDataOperationInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers instance in container.
        /// </summary>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            // Registers the delegate, so consumers resolve
            // GetAppLastUnfinishedWriteFileDataOperationInfoDelegate.
            builder.Register(context => new GetAppLastUnfinishedWriteFileDataOperationInfo(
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
