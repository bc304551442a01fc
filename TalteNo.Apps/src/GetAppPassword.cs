/*
 * Produces an app's plain password in two steps. GetAppEncryptedPassword fetches the stored
 * encrypted form, and DecryptAppEncryptedPassword turns it into an AppPassword using the caller's
 * AppSecret. An app without an encrypted password yields null, and the decrypt step is skipped.
 * DelegateExecute is exposed through GetDelegate and registered in Autofac by RegisterInContainer.
 * It lets the caller's callback turn an UnauthorizedAccess from either step into a result.
 * Cancellation and FunctionFatalError are logged and rethrown, and other exceptions are logged and
 * wrapped.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppPassword
    {
        public GetAppEncryptedPasswordDelegate GetAppEncryptedPassword { get; }
        public DecryptAppEncryptedPasswordDelegate DecryptAppEncryptedPassword { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppPassword(GetAppEncryptedPasswordDelegate getAppEncryptedPassword, DecryptAppEncryptedPasswordDelegate decryptAppEncryptedPassword, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
		{
			Assert.IsNotNull(getAppEncryptedPassword);
            Assert.IsNotNull(decryptAppEncryptedPassword);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEncryptedPassword = getAppEncryptedPassword;
            DecryptAppEncryptedPassword = decryptAppEncryptedPassword;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Both argument checks run before the try, so a null app or an invalid secret fails
        /// outside the logging and wrapping below.
        /// </summary>
        private AppPassword? DelegateExecute(App app, AppSecret appSecret, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
		{
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appSecret, nameof(appSecret));

            try
            {
                return Execute(app, appSecret);
            }
            catch (UnauthorizedAccess exception)
            {
                if(onUnauthorizedAccess == null) throw;
                
                var result = onUnauthorizedAccess(exception);

                // A null from the callback becomes a null password, the same result the caller
                // gets for an app that has no encrypted password.
                if(result == null) return null;

                return (AppPassword?) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppPassword has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppPassword failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppPassword finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppPasswordDelegate GetDelegate()
		{
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolve runs this factory again, resolving all five dependencies and returning
            // a delegate bound to the new instance.
            builder.Register<GetAppPasswordDelegate>(context =>
            {
                var function = new GetAppPassword(
                    context.Resolve<GetAppEncryptedPasswordDelegate>(),
                    context.Resolve<DecryptAppEncryptedPasswordDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private AppPassword? Execute(App app, AppSecret appSecret)
        {
            // Null here means no encrypted password was returned. Returning early keeps
            // DecryptAppEncryptedPassword from being reached, since it is given the unwrapped
            // Value.
            var appEncryptedPassword = GetAppEncryptedPassword(app);

            if(appEncryptedPassword == null) return null;
            
            // The decrypted result is returned as is, so a null from DecryptAppEncryptedPassword
            // also reaches the caller as null.
            return DecryptAppEncryptedPassword(appEncryptedPassword.Value, appSecret);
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
