/*
 * Returns the encrypted license secret held in an app's info record. The value is nullable, so the
 * record may carry none. The delegate wrapper lets the caller substitute a result when
 * UnauthorizedAccess occurs. It also logs cancellation and wraps unexpected exceptions in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEncryptedLicenseSecret
    {
        public GetAppInfoDelegate GetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEncryptedLicenseSecret(GetAppInfoDelegate getAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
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
        /// The null check on app precedes the try and is therefore not wrapped. Cancellation and
        /// FunctionFatalError are logged and rethrown unchanged, while anything else becomes a new
        /// FunctionFatalError.
        /// </summary>
        private AppEncryptedLicenseSecret? DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess e)
            {
                // With no handler, the access exception propagates to the caller as thrown.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    // The handler's object result is cast to the nullable type. Null yields no
                    // secret, and anything else must be an AppEncryptedLicenseSecret.
                    return (AppEncryptedLicenseSecret?)onUnauthorizedAccess(e);
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEncryptedLicenseSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError) // Any other function failures
            {
                LogError("GetAppEncryptedLicenseSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEncryptedLicenseSecret finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppEncryptedLicenseSecretDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for GetAppEncryptedLicenseSecretDelegate that depends on
        /// GetAppInfoDelegate.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new GetAppEncryptedLicenseSecret(
                context.Resolve<GetAppInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Nothing is decrypted or checked here; the value is passed through as GetAppInfo reports
        /// it.
        /// </summary>
        private AppEncryptedLicenseSecret? Execute(App app)
        {
            var appInfo = GetAppInfo(app);

            return appInfo.EncryptedLicenseSecret;
        }

        #region Log helpers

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

        #endregion
    }
}
