/*
 * Retrieves the secret stored for an app. It first checks that the app's root directory exists,
 * then reads the app's info through GetAppInfo. Execute signals the two failure cases with its own
 * exceptions, AppRootDirDoesNotExist and UnauthorizedAccessToAppRootDir. DelegateExecute gives
 * each of these a separate optional caller callback that may supply a result instead. Cancellation
 * and FunctionFatalError are logged and rethrown, other exceptions are logged and wrapped in
 * FunctionFatalError, and callers reach the class only through the delegate RegisterInContainer
 * registers with Autofac.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppSecret
    {
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }
        public GetAppInfoDelegate GetAppInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppSecret(DoesAppRootDirExistDelegate doesAppRootDirExist, GetAppInfoDelegate getAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        /// <summary>
        /// The two callbacks are independent: passing only one leaves the other exception type to
        /// propagate unchanged, neither logged nor wrapped.
        /// </summary>
        private AppSecret? DelegateExecute(App app, HandleExceptionAndReturnDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionAndReturnDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
		{
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (AppRootDirDoesNotExist exception)
            {
                if(onAppRootDirDoesNotExist == null) throw;
                
                var result = onAppRootDirDoesNotExist(exception);

                // A null callback result becomes a null secret, which looks the same to callers as
                // a null Secret in the app's info.
                if(result == null) return null;

                return (AppSecret?) result;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                if(onUnauthorizedAccessToAppRootDir == null) throw;
                
                var result = onUnauthorizedAccessToAppRootDir(exception);

                if(result == null) return null;

                return (AppSecret?) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppSecret finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppSecretDelegate GetDelegate()
		{
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppSecretDelegate>(context =>
            {
                var function = new GetAppSecret(
                    context.Resolve<DoesAppRootDirExistDelegate>(),
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private AppSecret? Execute(App app)
        {
            // The existence check comes first, so a missing directory is reported as
            // AppRootDirDoesNotExist before GetAppInfo is called.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The handler given to GetAppInfo ignores the exception it receives and returns a new
            // UnauthorizedAccessToAppRootDir, which is the type the second catch in
            // DelegateExecute handles.
            var appInfo = GetAppInfo(app, exception => new UnauthorizedAccessToAppRootDir());

            // Only the Secret of the info is used, and a null there is returned as a null secret.
            return appInfo.Secret;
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
