/*
 * Turns the entry list of a remote app version into a list of paths by calling the injected
 * entries-info delegate and keeping each entry's path, directories included. The inner call gets
 * no handler, so a missing version reaches this class as AppRemoteVersionNotFound and is offered
 * to this caller's own handler. Apart from that, the wrapper logs and wraps errors the same way
 * the entries-info function does.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteVersionEntryPaths
    {
        private ImmutableArray<AppPath> Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // Order follows the entries list, and directory paths come without their trailing
            // slash: entries "data/" and "data/a.txt" give "data" and "data/a.txt".
            return GetAppRemoteVersionEntriesInfo(appRemote, versionId, cancellationToken, null).Select(x => x.Path).AsImmutable();
        }

        public GetAppRemoteVersionEntriesInfoDelegate GetAppRemoteVersionEntriesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each dependency is asserted non-null before it is stored, so Execute and the log helpers
        /// call them without checks.
        /// </summary>
        public GetAppRemoteVersionEntryPaths(GetAppRemoteVersionEntriesInfoDelegate getAppRemoteVersionEntriesInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionEntriesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionEntriesInfo = getAppRemoteVersionEntriesInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<AppPath> DelegateExecute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                // A FunctionFatalError from the inner delegate passes through here unchanged. So
                // does a cancellation the inner delegate has already logged, which means a
                // cancelled call is logged by both functions.
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // The handler's result must be null or an ImmutableArray of AppPath, or the cast
                // below throws, and that exception leaves unwrapped because it is raised inside
                // this catch block.
                object result = onAppRemoteVersionNotFound(exception);

                if (result == null)
                {
                    return default(ImmutableArray<AppPath>);
                }

                return (ImmutableArray<AppPath>) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemoteVersionEntryPaths has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemoteVersionEntryPaths failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemoteVersionEntryPaths finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteVersionEntryPathsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Resolving this delegate requires a GetAppRemoteVersionEntriesInfoDelegate
            // registration in the same container.
            builder.Register<GetAppRemoteVersionEntryPathsDelegate>(context =>
                new GetAppRemoteVersionEntryPaths(
                    context.Resolve<GetAppRemoteVersionEntriesInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
