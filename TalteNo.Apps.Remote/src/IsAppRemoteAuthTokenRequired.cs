/*
 * Reports whether an app remote needs an auth token: Execute asks the injected
 * GetAppRemoteInfoDelegate for the remote's info and returns its IsAuthTokenRequired flag. Callers
 * only ever get the delegate from GetDelegate, so every call goes through DelegateExecute, which
 * checks the argument, lets an optional handler turn a not-found failure into a result, and logs
 * everything else. Cancellation and FunctionFatalError pass through unchanged; any other exception
 * is wrapped in FunctionFatalError. RegisterInContainer makes that delegate resolvable from
 * Autofac.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using Autofac;

namespace TalteNo.Apps.Remote
{
    public class IsAppRemoteAuthTokenRequired
    {
        /// <summary>
        /// Source of the remote info; it is called once per check, with no caching here.
        /// </summary>
        public GetAppRemoteInfoDelegate GetAppRemoteInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null here, so the methods below call them without
        /// further checks.
        /// </summary>
        public IsAppRemoteAuthTokenRequired(GetAppRemoteInfoDelegate getAppRemoteInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            GetAppRemoteInfo = getAppRemoteInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool Execute(AppRemote appRemote, CancellationToken cancellationToken)
        {
            // No handler is passed on, so the caller's onAppRemoteNotFound is applied only once,
            // by the catch clause in DelegateExecute.
            return GetAppRemoteInfo(appRemote, cancellationToken, null).IsAuthTokenRequired;
        }
        
        private bool DelegateExecute(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound)
        {
            // This check runs before the try, so a failure from it reaches the caller without
            // being logged or wrapped.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            
            try
            {
                return Execute(appRemote, cancellationToken);
            }
            catch (AppRemoteNotFound e) when (onAppRemoteNotFound != null)
            {
                // The handler's result is cast to bool? and a null result gives false; an
                // exception thrown by the handler leaves the method without passing through the
                // sibling catch clauses.
                return (bool?) onAppRemoteNotFound(e) ?? default(bool);
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown as it is, so callers can still
                // tell it apart from failures.
                LogInfo("IsAppRemoteAuthTokenRequired has been cancelled.");
                throw;
            }        
            catch (FunctionFatalError)
            {
                // An inner function's FunctionFatalError is rethrown as is, so it is not wrapped
                // twice.
                LogError("IsAppRemoteAuthTokenRequired failed due to other function failure.");
                throw;
            }           
            catch (System.Exception e)
            {
                LogError("IsAppRemoteAuthTokenRequired finished with fatal error.", e);
                // Any other failure inside Execute is logged with its details and reaches the
                // caller as a FunctionFatalError.
                throw new FunctionFatalError(e);
            }
        }

        public IsAppRemoteAuthTokenRequiredDelegate GetDelegate()
        {
            // Returns DelegateExecute bound to this instance, so the delegate keeps the instance
            // and its dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory for IsAppRemoteAuthTokenRequiredDelegate that resolves the four
            // dependencies and builds a new instance for each resolution, Autofac's default
            // lifetime.
            builder.Register(context => new IsAppRemoteAuthTokenRequired(context.Resolve<GetAppRemoteInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }
        
    /// <summary>
    /// Each helper wraps the message and optional exception in a LogMessage at a fixed level and
    /// hands it to Log.
    /// </summary>
    private void LogTrace(string message, System.Exception exception = null)
    {
        Log(new LogMessage(message, LogMessageType.Trace, exception));
    }

    private void LogInfo(string message, System.Exception exception = null)
    {
        Log(new LogMessage(message, LogMessageType.Info, exception));
    }

    private void LogWarning(string message, System.Exception exception = null)
    {
        Log(new LogMessage(message, LogMessageType.Warning, exception));
    }

    private void LogError(string message, System.Exception exception = null)
    {
        Log(new LogMessage(message, LogMessageType.Error, exception));
    }
    }
}
