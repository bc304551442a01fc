using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Provides functionality to get TalteNo application's last installed version id.
    /// </summary>
    public class GetAppLastInstalledVersionId
    {
        /// <summary>
        /// Gets last installed version id of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <returns>Current last installed version id or null if no version is installed..</returns>
        /// <exception cref="AppRootDirDoesNotExist">Root directory of the provided application does not exist.</exception>
        /// <exception cref="UnauthorizedAccessToAppRootDir">No access to root directory of the provided application.</exception>
        private AppVersionId? Execute(App app)
        {
            // Checked first so a missing root folder is reported as AppRootDirDoesNotExist instead
            // of surfacing as an access error from GetAppInfo.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The throwing callback turns any access failure inside GetAppInfo into
            // UnauthorizedAccessToAppRootDir, which DelegateExecute passes to the caller's
            // handler.
            return GetAppInfo(app, e => { throw new UnauthorizedAccessToAppRootDir(); })
                .LastInstalledVersionId;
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
        /// Creates a new instance of the <see cref="GetAppLastInstalledVersionId"/> class.
        /// </summary>
        /// <param name="doesAppRootDirExist">The does app root dir exist.</param>
        /// <param name="getAppInfo">The get app info.</param>
        /// <param name="log">The log.</param>
        /// <param name="beginLogRegion">The begin log region.</param>
        /// <param name="endLogRegion">The end log region.</param>
        public GetAppLastInstalledVersionId(DoesAppRootDirExistDelegate doesAppRootDirExist,
            GetAppInfoDelegate getAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Dependencies are checked when the object is built, so wiring errors show up at
            // construction.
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
        /// Tries to get last installed version id of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="onAppRootDirDoesNotExist">On application's root directory does not exists.</param>
        /// <param name="onUnauthorizedAccessToAppRootDir">On no access to application's root directory.</param>
        /// <returns>Last installed version id or null if no version is installed.</returns>
        /// <exception cref="System.OperationCanceledException">Thrown when function has been canceled.</exception>
        /// <exception cref="FunctionFatalError">Thrown when fatal error occurs.</exception>
        private AppVersionId? DelegateExecute(App app,
            HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // Checked before the try block, so a null app is not turned into FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist exception)
            {
                // Without a handler the exception is rethrown; with one, its return value is the
                // result, cast to AppVersionId?.
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                else
                {
                    return (AppVersionId?)onAppRootDirDoesNotExist(exception);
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
                    return (AppVersionId?)onUnauthorizedAccessToAppRootDir(exception);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unchanged.
                LogInfo("GetAppLastInstalledVersionId has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown without wrapping, so an inner function's fatal error is not nested
                // again.
                LogError("GetAppLastInstalledVersionId failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Unexpected exceptions are logged and wrapped, keeping the delegate's exception
                // contract to cancellation and FunctionFatalError.
                LogError("GetAppLastInstalledVersionId finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Gets this instance delegate.
        /// </summary>
        public GetAppLastInstalledVersionIdDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers instance in container.
        /// </summary>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            // Only the delegate is registered; the instance lives on inside the closure it
            // returns.
            builder.Register(context => new GetAppLastInstalledVersionId(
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
