/*
 * Checks a license key for an app by fetching the app's license secret for that key and handing
 * it, with the app secret and key, to ValidateAppLicenseKeyA, whose result is returned. Callers
 * reach it through the delegate from GetDelegate, registered by RegisterInContainer. That wrapper
 * checks the arguments, lets optional handlers turn a blocked key, an invalid key or unauthorized
 * access into a return value, and otherwise logs and rethrows, wrapping unexpected exceptions in
 * FunctionFatalError.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Apps.Remote;
using TalteNo.Api.Models.Main;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public class ValidateAppLicenseKeyB
    {
        private AppLicenseSecret Execute(App app, AppSecret appSecret, AppLicenseKey licenseKey, System.Threading.CancellationToken cancellationToken)
        {
            // The result is nullable and goes to the A delegate unchanged; this method adds no
            // check of its own, so handling a missing secret rests with that delegate.
            AppLicenseSecret? appLicenseSecret = GetAppLicenseSecret.Invoke(app, licenseKey, null);
            
            // Exceptions from either call surface in DelegateExecute, which decides whether they
            // reach the caller.
            return ValidateAppLicenseKeyA.Invoke(appSecret, licenseKey, appLicenseSecret, cancellationToken, null, null);
        }
        
        public ValidateAppLicenseKeyADelegate ValidateAppLicenseKeyA { get; }
        public GetAppLicenseSecretDelegate GetAppLicenseSecret { get; }
        public LogDelegate Log{ get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public ValidateAppLicenseKeyB([NotNull] ValidateAppLicenseKeyADelegate validateAppLicenseKeyA, [NotNull] GetAppLicenseSecretDelegate getAppLicenseSecret, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(validateAppLicenseKeyA);
            Assert.IsNotNull(getAppLicenseSecret);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ValidateAppLicenseKeyA = validateAppLicenseKeyA;
            GetAppLicenseSecret = getAppLicenseSecret;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppLicenseSecret DelegateExecute([NotNull] App app, AppSecret appSecret, AppLicenseKey licenseKey, System.Threading.CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<BlockedAppLicenseKey> onBlockedAppLicenseKey, [CanBeNull] HandleExceptionAndReturnDelegate<InvalidAppLicenseKey> onInvalidAppLicenseKey, [CanBeNull] HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // These checks run outside the try, so whatever they throw skips the logging and
            // wrapping below.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appSecret, nameof(appSecret));
            Arg.IsValid(licenseKey, nameof(licenseKey));
            
            try
            {
                return Execute(app, appSecret, licenseKey, cancellationToken);
            }
            catch (BlockedAppLicenseKey exception)
            {
                if (onBlockedAppLicenseKey == null)
                {
                    throw;
                }
                
                object result = onBlockedAppLicenseKey.Invoke(exception);
                
                if (result == null)
                {
                    return default(AppLicenseSecret);
                }
                
                // A failing cast here, or an exception from the handler, leaves the method
                // directly, since the later catch clauses don't cover code inside a catch block.
                return (AppLicenseSecret) result;
            }
            catch (InvalidAppLicenseKey exception)
            {
                if (onInvalidAppLicenseKey == null)
                {
                    throw;
                }
                
                object result = onInvalidAppLicenseKey.Invoke(exception);
                
                if (result == null)
                {
                    return default(AppLicenseSecret);
                }
                
                return (AppLicenseSecret) result;
            }
            catch (UnauthorizedAccess exception)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                
                object result = onUnauthorizedAccess.Invoke(exception);
                
                if (result == null)
                {
                    return default(AppLicenseSecret);
                }
                
                return (AppLicenseSecret) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("ValidateAppLicenseKeyB has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("ValidateAppLicenseKeyB failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Anything else is logged with its exception and wrapped once in
                // FunctionFatalError.
                LogError("ValidateAppLicenseKeyB finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ValidateAppLicenseKeyBDelegate GetDelegate()
        {
            return DelegateExecute;
        }
        
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate type, not the class; each resolve builds a new instance from
            // freshly resolved dependencies.
            builder.Register(context => new ValidateAppLicenseKeyB(context.Resolve<ValidateAppLicenseKeyADelegate>(), context.Resolve<GetAppLicenseSecretDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of one level and
        /// passes it to Log.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Trace, exception));
        }
        
        private void LogInfo(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Info, exception));
        }
        
        private void LogWarning(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log.Invoke(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
