/*
 * Looks up one file of a remote app version by its path. It asks the injected files-info delegate
 * for the version's files without a not-found handler, so a missing version surfaces here as
 * AppRemoteVersionNotFound. It returns the entry whose path string equals the requested one, or
 * null when none matches. Errors are logged and wrapped as in the sibling functions.
 */
using System;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteVersionFileInfo
    {
        private AppRemoteVersionFileInfo? Execute(AppRemote appRemote, AppVersionId versionId, AppPath path, CancellationToken cancellationToken)
        {
            // Both paths are cast to string and compared with ==, so the match is exact and
            // case-sensitive. Each call asks the delegate for the whole file list, and a miss
            // yields null rather than an exception.
            return GetAppRemoteVersionFilesInfo(appRemote, versionId, cancellationToken, null).FirstOrNull(info => (string) info.Path == (string) path);
        }

        public GetAppRemoteVersionFilesInfoDelegate GetAppRemoteVersionFilesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppRemoteVersionFileInfo(GetAppRemoteVersionFilesInfoDelegate getAppRemoteVersionFilesInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        /// <summary>
        /// Unlike the list functions, this one also validates the path. A null handler result maps
        /// to null, and a non-null result must be an AppRemoteVersionFileInfo or the cast below
        /// throws.
        /// </summary>
        private AppRemoteVersionFileInfo? DelegateExecute(AppRemote appRemote, AppVersionId versionId, AppPath path, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(appRemote, versionId, path, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // The handler gets the exception and decides the outcome: returning null gives the
                // caller no file, and throwing leaves this method without logging or wrapping.
                object result = onAppRemoteVersionNotFound(exception);

                if (result == null)
                {
                    return null;
                }

                return (AppRemoteVersionFileInfo?) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemoteVersionFileInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemoteVersionFileInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemoteVersionFileInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteVersionFileInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Resolving this delegate requires a GetAppRemoteVersionFilesInfoDelegate registration
            // in the same container.
            builder.Register<GetAppRemoteVersionFileInfoDelegate>(context =>
                new GetAppRemoteVersionFileInfo(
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
