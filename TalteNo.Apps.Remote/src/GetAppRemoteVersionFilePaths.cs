/*
 * Returns just the paths of a remote app version's files by calling the injected files-info
 * delegate and keeping each entry's Path. The inner call passes no handler, so a missing version
 * reaches this wrapper as AppRemoteVersionNotFound, where the caller's own handler may supply a
 * replacement result. Other errors are logged and wrapped as in the sibling functions.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteVersionFilePaths
    {
        private ImmutableArray<AppPath> Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // Paths keep the order of the files-info result. Unlike the entry-paths function, this
            // one reads from the files delegate rather than from all entries.
            return GetAppRemoteVersionFilesInfo(appRemote, versionId, cancellationToken, null).Select(x => x.Path).AsImmutable();
        }

        public GetAppRemoteVersionFilesInfoDelegate GetAppRemoteVersionFilesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppRemoteVersionFilePaths(GetAppRemoteVersionFilesInfoDelegate getAppRemoteVersionFilesInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionFilesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionFilesInfo = getAppRemoteVersionFilesInfo;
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
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                // Without a handler, the not-found exception is rethrown unchanged instead of
                // being wrapped in FunctionFatalError.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                object result = onAppRemoteVersionNotFound(exception);

                if (result == null)
                {
                    // A null handler result becomes default(ImmutableArray<AppPath>), so callers
                    // may get a default array instead of a list built from the API.
                    return default(ImmutableArray<AppPath>);
                }

                return (ImmutableArray<AppPath>) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemoteVersionFilePaths has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Reached when the inner files-info delegate has already failed and wrapped its
                // error, which is rethrown unchanged.
                LogError("GetAppRemoteVersionFilePaths failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception from Execute, including one raised while projecting paths,
                // is logged with its exception and wrapped.
                LogError("GetAppRemoteVersionFilePaths finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteVersionFilePathsDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppRemoteVersionFilePathsDelegate>(context =>
                new GetAppRemoteVersionFilePaths(
                    context.Resolve<GetAppRemoteVersionFilesInfoDelegate>(),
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
