/*
 * Reads the lowest version that has a diff from the app's remote info, which is fetched through
 * the injected GetAppRemoteInfo delegate. DelegateExecute wraps this single projection in the
 * shared error handling: an optional handler for AppRemoteNotFound, logged cancellation, and
 * wrapping of unexpected exceptions.
 */
using System;
using System.Threading;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteLowestVersionWithDiffId
    {
        /// <summary>
        /// Calls the info delegate without a handler, so AppRemoteNotFound comes back here and
        /// reaches this class's own handler. When the info comes from GetAppRemoteInfo, an API
        /// value of 0 or below gives null.
        /// </summary>
        [CanBeNull]
        private AppVersionId? Execute([NotNull] AppRemote appRemote, CancellationToken cancellationToken)
        {
            return GetAppRemoteInfo(appRemote, cancellationToken).LowestVersionWithDiffId;
        }

        /// <summary>
        /// Any caching comes from the delegate behind this property, not from this class.
        /// </summary>
        public GetAppRemoteInfoDelegate GetAppRemoteInfo { get; }
        
        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }


        /// <summary>
        /// Asserts the four dependencies non-null and stores them for the delegate calls and
        /// logging.
        /// </summary>
        public GetAppRemoteLowestVersionWithDiffId(GetAppRemoteInfoDelegate getAppRemoteInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        [CanBeNull]
        private AppVersionId? DelegateExecute([NotNull] AppRemote appRemote, CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null)
        {
            // Validated outside the try, so a null argument is neither logged nor wrapped.
            Arg.IsNotNull(appRemote, nameof(appRemote));

            try
            {
                return Execute(appRemote, cancellationToken);
            }
            catch (AppRemoteNotFound exception)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }
                // A missing handler rethrows. Otherwise the handler's return value is cast to a
                // nullable version id, so a handler that returns null makes the whole call return
                // null.
                return (AppVersionId?) onAppRemoteNotFound(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemoteLowestVersionWithDiffId has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError already raised by the info delegate passes through
                // unwrapped.
                LogError("GetAppRemoteLowestVersionWithDiffId failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemoteLowestVersionWithDiffId finished with fatal error.", exception);
                // Unexpected exceptions are logged with their details and wrapped once in
                // FunctionFatalError.
                throw new FunctionFatalError(exception);
            }
        }
        
        public GetAppRemoteLowestVersionWithDiffIdDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the bound delegate; building it requires a GetAppRemoteInfoDelegate
            // registration in the container.
            builder.Register(context => new GetAppRemoteLowestVersionWithDiffId(context.Resolve<GetAppRemoteInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
