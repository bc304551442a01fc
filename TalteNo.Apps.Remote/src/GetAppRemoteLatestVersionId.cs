/*
 * Finds the latest version id of a remote app, either from the PK_PATCHER_FORCE_VERSION
 * environment variable when it holds an integer or from the injected app-info delegate. Callers
 * use the class only through the delegate that GetDelegate returns, and RegisterInContainer
 * registers that delegate with Autofac. DelegateExecute wraps the lookup in logging and a log
 * region. It passes AppRemoteNotFound to an optional handler, rethrows cancellation and
 * FunctionFatalError unchanged, and wraps any other exception in FunctionFatalError.
 */
using Autofac;
using TalteNo.Core.CSharp;
using System;
using System.Threading;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteLatestVersionId
    {
        private AppVersionId Execute(AppRemote appRemote, CancellationToken cancellationToken)
        {
            string envForceLatestVersionId = Environment.GetEnvironmentVariable("PK_PATCHER_FORCE_VERSION");

            if (envForceLatestVersionId != null)
            {
                int appVersionId;
                // A value that does not parse as an int is ignored, and the lookup falls through
                // to the remote info just as it does when the variable is unset.
                if (int.TryParse(envForceLatestVersionId, out appVersionId))
                {
                    return new AppVersionId(appVersionId);
                }
            }

            // Exceptions from this call, AppRemoteNotFound among them, reach the catch blocks in
            // DelegateExecute.
            AppRemoteInfo appRemoteInfo = GetAppRemoteInfo(appRemote, cancellationToken);

            return appRemoteInfo.LatestVersionId;
        }

        private readonly GetAppRemoteInfoDelegate m_GetAppRemoteInfo;

        public GetAppRemoteInfoDelegate GetAppRemoteInfo
        {
            get { return m_GetAppRemoteInfo; }
        }

        private readonly LogDelegate m_Log;

        public LogDelegate Log { get { return m_Log; } }

        private readonly BeginLogRegionDelegate m_BeginLogRegion;

        public BeginLogRegionDelegate BeginLogRegion { get { return m_BeginLogRegion; } }

        private readonly EndLogRegionDelegate m_EndLogRegion;

        public EndLogRegionDelegate EndLogRegion { get { return m_EndLogRegion; } }

        /// <summary>
        /// All four dependencies are required, and the asserts reject a null one at construction.
        /// </summary>
        public GetAppRemoteLatestVersionId(
            GetAppRemoteInfoDelegate getAppRemoteInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            m_GetAppRemoteInfo = getAppRemoteInfo;
            m_Log = log;
            m_BeginLogRegion = beginLogRegion;
            m_EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The lookup is run with logging around it, and each exception kind is mapped to one
        /// outcome for the caller.
        /// </summary>
        private AppVersionId DelegateExecute(
            AppRemote appRemote,
            CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));

            LogInfo("Executing GetAppRemoteLatestVersionId...");
            LogTrace("appRemote = " + appRemote);
            LogTrace("cancellationToken = " + cancellationToken);

            try
            {
                // Each exit path, successful or not, closes this region once before it logs the
                // outcome, so regions stay balanced.
                m_BeginLogRegion(withIndent: false);

                AppVersionId result = Execute(appRemote, cancellationToken);

                m_EndLogRegion(withIndent: false);

                LogTrace("result = " + result);
                LogInfo("GetAppRemoteLatestVersionId finished: success.");

                return result;
            }
            catch (AppRemoteNotFound exception)
            {
                m_EndLogRegion(withIndent: false);

                LogInfo("GetAppRemoteLatestVersionId finished: AppRemoteNotFound.");

                // Without a handler, the original AppRemoteNotFound is rethrown unchanged.
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }

                object onAppRemoteNotFoundResult = onAppRemoteNotFound(exception);

                // A null handler result becomes a default AppVersionId. Any other result must be
                // an AppVersionId, or the cast throws InvalidCastException, which escapes this
                // catch unwrapped.
                if (onAppRemoteNotFoundResult == null)
                {
                    return new AppVersionId();
                }
                else
                {
                    return (AppVersionId) onAppRemoteNotFoundResult;
                }
            }
            catch (OperationCanceledException)
            {
                m_EndLogRegion(withIndent: false);

                LogInfo("GetAppRemoteLatestVersionId has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                m_EndLogRegion(withIndent: false);

                LogError("GetAppRemoteLatestVersionId failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                m_EndLogRegion(withIndent: false);

                LogError("GetAppRemoteLatestVersionId finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteLatestVersionIdDelegate GetDelegate()
        {
            // The returned delegate keeps this instance and its injected dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered, so consumers resolve
            // GetAppRemoteLatestVersionIdDelegate and never the class itself.
            builder.Register(context => new GetAppRemoteLatestVersionId(
                    getAppRemoteInfo: context.Resolve<GetAppRemoteInfoDelegate>(),
                    log: context.Resolve<LogDelegate>(),
                    beginLogRegion: context.Resolve<BeginLogRegionDelegate>(),
                    endLogRegion: context.Resolve<EndLogRegionDelegate>()
                ).GetDelegate());
        }

        /// <summary>
        /// Each Log helper attaches its severity and passes the optional exception on to the
        /// injected log delegate.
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
