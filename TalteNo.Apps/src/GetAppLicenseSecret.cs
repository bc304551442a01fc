using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Provides functionality to get TalteNo application's license secret.
    /// </summary>
    public class GetAppLicenseSecret
    {
        /// <summary>
        /// Gets license secret of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="licenseKey">The license key.</param>
        /// <returns>License secret or null if license secret hasn't been set for TalteNo application.</returns>
        /// <exception cref="UnauthorizedAccess">No access to root directory of the provided application.</exception>
        private AppLicenseSecret? Execute(App app, AppLicenseKey licenseKey)
        {
            // A missing encrypted secret returns null here, so DecryptAppLicenseSecret is only
            // ever called with a value.
            AppEncryptedLicenseSecret? encryptedLicenseSecret = GetAppEncryptedLicenseSecret(app);

            if (!encryptedLicenseSecret.HasValue)
            {
                return null;
            }

            return DecryptAppLicenseSecret(encryptedLicenseSecret.Value, licenseKey);
        }

        /// <summary>
        /// Delegate. Gets application's the license secret delegate.
        /// </summary>
        public GetAppEncryptedLicenseSecretDelegate GetAppEncryptedLicenseSecret { get; }

        /// <summary>
        /// Delegate. Decrypts application's the license secret delegate.
        /// </summary>
        public DecryptAppLicenseSecretDelegate DecryptAppLicenseSecret { get; }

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
        /// Creates a new instance of the <see cref="GetAppLicenseSecret"/> class.
        /// </summary>
        /// <param name="getAppEncryptedLicenseSecret">The get app encrypted license secret.</param>
        /// <param name="decryptAppLicenseSecret">The decrypt app license secret.</param>
        /// <param name="log">The log.</param>
        /// <param name="beginLogRegion">The begin log region.</param>
        /// <param name="endLogRegion">The end log region.</param>
        public GetAppLicenseSecret(GetAppEncryptedLicenseSecretDelegate getAppEncryptedLicenseSecret,
            DecryptAppLicenseSecretDelegate decryptAppLicenseSecret,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEncryptedLicenseSecret);
            Assert.IsNotNull(decryptAppLicenseSecret);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEncryptedLicenseSecret = getAppEncryptedLicenseSecret;
            DecryptAppLicenseSecret = decryptAppLicenseSecret;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Tries to get license secret of TalteNo application.
        /// </summary>
        /// <param name="app">The app.</param>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="onUnauthorizedAccess">On no access to application's root directory.</param>
        /// <returns>License secret or null if license secret hasn't been set for TalteNo application.</returns>
        /// <exception cref="System.OperationCanceledException">Thrown when function has been canceled.</exception>
        /// <exception cref="FunctionFatalError">Thrown when fatal error occurs.</exception>
        private AppLicenseSecret? DelegateExecute(App app, AppLicenseKey licenseKey, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            // The license key is validated before anything is read, so an invalid key fails as an
            // argument error, not as FunctionFatalError.
            Arg.IsValid(licenseKey, nameof(licenseKey));

            try
            {
                return Execute(app, licenseKey);
            }
            catch (UnauthorizedAccess exception)
            {
                // A null handler rethrows; otherwise the handler's return value, cast to
                // AppLicenseSecret?, is the result.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    return (AppLicenseSecret?)onUnauthorizedAccess(exception);
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppLicenseSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppLicenseSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Errors such as a failed decryption end up here and are wrapped as
                // FunctionFatalError.
                LogError("GetAppLicenseSecret finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// Gets this instance delegate.
        /// </summary>
        public GetAppLicenseSecretDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers instance in container.
        /// </summary>
        public static void RegisterInContainer(global::Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new GetAppLicenseSecret(
                getAppEncryptedLicenseSecret: context.Resolve<GetAppEncryptedLicenseSecretDelegate>(),
                decryptAppLicenseSecret: context.Resolve<DecryptAppLicenseSecretDelegate>(),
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
