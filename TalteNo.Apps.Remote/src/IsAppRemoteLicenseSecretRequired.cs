/*
 * Reports whether an app remote requires a license secret by fetching its info through the
 * injected GetAppRemoteInfoDelegate and returning the IsLicenseSecretRequired flag. The only entry
 * point handed out is the delegate from GetDelegate, which runs DelegateExecute: it checks the
 * argument, lets an optional handler replace a not-found failure with a result, and logs the rest.
 * Cancellation and FunctionFatalError are rethrown unchanged, and any other exception becomes a
 * FunctionFatalError. RegisterInContainer exposes the delegate to Autofac.
 */
using System.Threading;
using TalteNo.Core.CSharp;
using Autofac;

namespace TalteNo.Apps.Remote
{
    public class IsAppRemoteLicenseSecretRequired
    {
        /// <summary>
        /// Queried afresh on every check; nothing is cached here.
        /// </summary>
        public GetAppRemoteInfoDelegate GetAppRemoteInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// The asserts make every stored dependency non-null for the life of the instance.
        /// </summary>
        public IsAppRemoteLicenseSecretRequired(GetAppRemoteInfoDelegate getAppRemoteInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
            // Passing null as the handler leaves the caller's onAppRemoteNotFound to
            // DelegateExecute alone, so it is applied at most once.
            return GetAppRemoteInfo(appRemote, cancellationToken, null).IsLicenseSecretRequired;
        }
        
        private bool DelegateExecute(AppRemote appRemote, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound)
        {
            // Checked before the try, so a failure here is neither logged nor wrapped.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            
            try
            {
                return Execute(appRemote, cancellationToken);
            }
            catch (AppRemoteNotFound e) when (onAppRemoteNotFound != null)
            {
                // A null handler result becomes false through the bool? cast; if the handler
                // throws, its exception leaves the method untouched by the other catch clauses.
                return (bool?) onAppRemoteNotFound(e) ?? default(bool);
            }
            catch (System.OperationCanceledException)
            {
                // Logged as Info and rethrown unchanged, so callers can still recognise
                // cancellation.
                LogInfo("IsAppRemoteLicenseSecretRequired has been cancelled.");
                throw;
            }        
            catch (FunctionFatalError)
            {
                // Rethrown without wrapping, so a failure from a dependency is not wrapped a
                // second time.
                LogError("IsAppRemoteLicenseSecretRequired failed due to other function failure.");
                throw;
            }           
            catch (System.Exception e)
            {
                LogError("IsAppRemoteLicenseSecretRequired finished with fatal error.", e);
                // All remaining failures inside Execute are logged with the exception and surface
                // as FunctionFatalError.
                throw new FunctionFatalError(e);
            }
        }

        public IsAppRemoteLicenseSecretRequiredDelegate GetDelegate()
        {
            // The returned delegate is bound to this instance and keeps its dependencies
            // reachable.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution of IsAppRemoteLicenseSecretRequiredDelegate builds a new instance
            // from the four resolved dependencies, Autofac's default lifetime.
            builder.Register(context => new IsAppRemoteLicenseSecretRequired(context.Resolve<GetAppRemoteInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }
        
    /// <summary>
    /// These helpers differ only in the LogMessageType they attach before calling Log.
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
