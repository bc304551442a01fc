/*
 * Stores an app's license key and its license secret in one update of the app info. The secret is
 * encrypted with that key through EncryptAppLicenseSecret, both values are set on the AppInfo from
 * GetAppInfo, and the result goes to SetAppInfo. Setting both together ties the stored encrypted
 * secret to the stored key, which DecryptAppLicenseSecret needs to recover it. DelegateExecute
 * checks the arguments, passes UnauthorizedAccess to the optional handler and wraps other failures
 * in FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Stores the license key and secret together in a single call.
    /// </summary>
    public delegate object SetAppLicenseKeyAndSecretDelegate(App app, AppLicenseKey licenseKey, AppLicenseSecret licenseSecret, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);

    /// <summary>
    /// Stores the license key and the license secret encrypted with it in the app info; like
    /// SetAppStartInfo it changes only the metadata cache on the app.
    /// </summary>
    public class SetAppLicenseKeyAndSecret
    {
        public EncryptAppLicenseSecretDelegate EncryptAppLicenseSecret { get; }

        public GetAppInfoDelegate GetAppInfo { get; }

        public SetAppInfoDelegate SetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All dependencies are asserted non-null, so Execute calls them directly.
        /// </summary>
        public SetAppLicenseKeyAndSecret(
            EncryptAppLicenseSecretDelegate encryptAppLicenseSecret,
            GetAppInfoDelegate getAppInfo,
            SetAppInfoDelegate setAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(encryptAppLicenseSecret);
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(setAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EncryptAppLicenseSecret = encryptAppLicenseSecret;
            GetAppInfo = getAppInfo;
            SetAppInfo = setAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Evaluation runs left to right: GetAppInfo reads the current info, the key is set, then
        /// the secret is encrypted and set. If reading or encryption throws, SetAppInfo is not
        /// reached.
        /// </summary>
        private void Execute(App app, AppLicenseKey licenseKey, AppLicenseSecret licenseSecret)
        {
            // The secret is stored only encrypted with the key it belongs to.
            AppInfo appInfo = GetAppInfo(app)
                .ModifyLicenseKey(licenseKey)
                .ModifyEncryptedLicenseSecret(EncryptAppLicenseSecret(licenseSecret, licenseKey));

            // The updated info, carrying both the key and its encrypted secret, is handed back for
            // the app in a single call.
            SetAppInfo(app, appInfo, null);
        }

        /// <summary>
        /// Returns null on every path that does not throw.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppLicenseKey licenseKey,
            AppLicenseSecret licenseSecret,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Validation happens before the try, so argument errors are not logged or wrapped as
            // fatal.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(licenseKey, nameof(licenseKey));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));

            try
            {
                Execute(app, licenseKey, licenseSecret);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // With no handler, the access error propagates as is.
                if (onUnauthorizedAccess == null) { throw; }
                // An exception thrown by the handler escapes unchanged; the sibling catch clauses
                // below do not see it.
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown rather than wrapped.
                LogInfo("SetAppLicenseKeyAndSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A nested function's FunctionFatalError is passed on without wrapping it twice.
                LogError("SetAppLicenseKeyAndSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SetAppLicenseKeyAndSecret finished with fatal error.", exception);
                // Any other failure, for example one thrown by the encryption, reaches callers as
                // FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppLicenseKeyAndSecretDelegate GetDelegate()
        {
            // The returned delegate keeps this instance and its dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registered by delegate type; each resolution creates a new instance from the
            // resolved dependencies.
            builder.Register(context => new SetAppLicenseKeyAndSecret(
                    context.Resolve<EncryptAppLicenseSecretDelegate>(),
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<SetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of one level for
        /// Log.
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
