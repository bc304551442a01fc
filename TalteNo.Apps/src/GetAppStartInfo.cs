/*
 * Returns the start information of an app by reading its full info through GetAppInfo and taking
 * only its StartInfo part. Execute does no checks of its own. DelegateExecute lets the caller's
 * callback turn an UnauthorizedAccess into a result, logs and rethrows cancellation and
 * FunctionFatalError, and logs any other exception and wraps it in FunctionFatalError.
 * RegisterInContainer has Autofac build the class and hand out only the delegate from GetDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppStartInfo
    {
        public GetAppInfoDelegate GetAppInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppStartInfo(GetAppInfoDelegate getAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        private AppStartInfo? DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
		{
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess exception)
            {
                // Without a callback the UnauthorizedAccess propagates as is, so it is neither
                // logged nor wrapped in FunctionFatalError.
                if(onUnauthorizedAccess == null) throw;
                
                var result = onUnauthorizedAccess(exception);

                if(result == null) return null;

                // A non-null callback result must be an AppStartInfo. Any other type makes this
                // cast throw InvalidCastException, which escapes the later catch clauses.
                return (AppStartInfo?) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppStartInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppStartInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppStartInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppStartInfoDelegate GetDelegate()
		{
            // The method group becomes a delegate bound to this instance, so the injected
            // GetAppInfo and Log stay reachable through it.
            return DelegateExecute;
		}

	    public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppStartInfoDelegate>(context =>
            {
                var function = new GetAppStartInfo(
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

        private AppStartInfo? Execute(App app)
        {
            // GetAppInfo is called with only the app, with no handler passed as GetAppSecret does,
            // so failures it throws go to the catch clauses in DelegateExecute.
            var appInfo = GetAppInfo(app);

            return appInfo.StartInfo;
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
