/*
 * Lists the directory paths of a remote application version. It takes the per-directory info from
 * the injected GetAppRemoteVersionDirsInfo delegate and keeps only each entry's Path, in the same
 * order. DelegateExecute adds argument checks, an optional handler for a missing version, and
 * logging and wrapping of other failures. The container holds only the delegate from GetDelegate,
 * built from the resolved directory-info and logging delegates.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System;
using System.Linq;
using System.Threading;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    ///     Gets directory paths for the application remote version.
    /// </summary>
    public class GetAppRemoteVersionDirPaths
    {
        /// <summary>
        ///     Gets directory paths for the application remote version.
        ///     Returns directory paths.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token that will be checked prior to completing the task.</param>
        /// <exception cref="OperationCanceledException">if the operation has been cancelled.</exception>
        /// <exception cref="AppRemoteVersionNotFound">if application version with the given id does not exist.</exception>
        private ImmutableArray<AppPath> Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // A null handler is passed so a missing version throws AppRemoteVersionNotFound, which
            // the wrapper below handles. The projection keeps order and count, so three directory
            // infos give three paths in the same order.
            return GetAppRemoteVersionDirsInfo(appRemote, versionId, cancellationToken, null)
                .Select(x => x.Path)
                .AsImmutable();
        }

        /// <summary>
        /// The source of directory info. Any caching is done by that delegate, not here.
        /// </summary>
        public GetAppRemoteVersionDirsInfoDelegate GetAppRemoteVersionDirsInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        ///     Initializes new instance of <see cref="GetAppRemoteVersionDirPaths"/>.
        /// </summary>
        public GetAppRemoteVersionDirPaths(
            GetAppRemoteVersionDirsInfoDelegate getAppRemoteVersionDirsInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // No dependency may be null.
            Assert.IsNotNull(getAppRemoteVersionDirsInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionDirsInfo = getAppRemoteVersionDirsInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        ///     A wrapper for <see cref="Execute"/>.
        /// </summary>
        private ImmutableArray<AppPath> DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // These checks run before the try block, so their failures are not turned into
            // FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound ex)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    // With no handler, the not-found exception goes to the caller unchanged.
                    throw;
                }

                // The handler decides the fallback value. If the handler throws, its exception
                // leaves this catch block and is neither logged nor wrapped.
                var result = onAppRemoteVersionNotFound(ex);

                if (result == null)
                {
                    // A null fallback is mapped to the default value of the result type, so null
                    // never goes through the cast below.
                    return default(ImmutableArray<AppPath>);
                }

                // A non-null fallback must be an ImmutableArray<AppPath>. Any other type makes
                // this cast throw from inside the catch block, and that exception is not wrapped.
                return (ImmutableArray<AppPath>) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown as is.
                LogInfo("GetAppRemoteVersionDirPaths has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A fatal error from the nested delegate is not wrapped again.
                LogError("GetAppRemoteVersionDirPaths failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Any remaining exception is logged with its details and wrapped in
                // FunctionFatalError.
                LogError("GetAppRemoteVersionDirPaths finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        ///     Gets delegate for <see cref="GetAppRemoteVersionDirPaths"/> function.
        /// </summary>
        public GetAppRemoteVersionDirPathsDelegate GetDelegate()
        {
            // The delegate is bound to this instance.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory builds a new instance from resolved dependencies and registers only its
            // delegate.
            builder.Register(context =>
                     new GetAppRemoteVersionDirPaths(
                         context.Resolve<GetAppRemoteVersionDirsInfoDelegate>(),
                         context.Resolve<LogDelegate>(),
                         context.Resolve<BeginLogRegionDelegate>(),
                         context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each LogX helper sends a LogMessage with its fixed level and an optional exception to
        /// Log.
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
