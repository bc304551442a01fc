using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Provides functionality to get TalteNo application's license key.
    /// </summary>
    public class GetAppLicenseKey
    {
        /// <summary>
        /// Tries to get license key of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <returns>License key or null if license key hasn't been set for TalteNo application.</returns>
        /// <exception cref="UnauthorizedAccess">No access to root directory of the provided application.</exception>
        private AppLicenseKey? Execute(App app)
        {
            // Unlike the other readers there is no root-folder existence check and no error
            // callback; access failures are expected to come out of GetAppInfo as
            // UnauthorizedAccess.
            return GetAppInfo(app).LicenseKey;
        }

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
        /// Creates a new instance of the <see cref="GetAppLicenseKey"/> class.
        /// </summary>
        /// <param name="getAppInfo">The get app info.</param>
        /// <param name="log">The log.</param>
        /// <param name="beginLogRegion">The begin log region.</param>
        /// <param name="endLogRegion">The end log region.</param>
        public GetAppLicenseKey(GetAppInfoDelegate getAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Dependencies are checked at construction, so bad wiring fails early.
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppInfo = getAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Tries to get license key of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="onUnauthorizedAccess">On no access to application's root directory.</param>
        /// <returns>License key or null if license key hasn't been set for TalteNo application.</returns>
        /// <exception cref="System.OperationCanceledException">Thrown when function has been canceled.</exception>
        /// <exception cref="FunctionFatalError">Thrown when fatal error occurs.</exception>
        private AppLicenseKey? DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Checked outside the try block, so a null app is not wrapped as FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess exception)
            {
                // A null handler rethrows UnauthorizedAccess; otherwise the handler's return, cast
                // to AppLicenseKey?, is the result.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    return (AppLicenseKey?)onUnauthorizedAccess(exception);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unchanged.
                LogInfo("GetAppLicenseKey has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown without wrapping to avoid nesting fatal errors.
                LogError("GetAppLicenseKey failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppLicenseKey finished with fatal error.", exception);
                // Unexpected exceptions are wrapped so callers see only the documented types.
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Gets this instance delegate.
        /// </summary>
        public GetAppLicenseKeyDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers instance in container.
        /// </summary>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetAppLicenseKey(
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
