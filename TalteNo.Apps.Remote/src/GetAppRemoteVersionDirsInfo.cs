/*
 * Returns the directory entries of a remote application version and caches them per version in the
 * remote's own VersionDirsInfoCache. On the first request for a version, it asks the injected
 * GetAppRemoteVersionEntriesInfo delegate for all entries and keeps those that carry directory
 * info. It stores that list, and later requests for the same version return it without a new
 * lookup. DelegateExecute wraps this with argument checks, an optional handler for a missing
 * version, and logging and wrapping of other failures. Only the delegate from GetDelegate is
 * registered.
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
    ///     Gets directories information for the application remote version.
    /// </summary>
    public class GetAppRemoteVersionDirsInfo
    {
        /// <summary>
        ///     Gets directories information for the application remote version.
        ///     <para></para>
        ///     <exception cref="AppRemoteVersionNotFound">when version has not been found.</exception>
        ///     <exception cref="FunctionFatalError">when fatal error occured while executing.</exception>
        ///     <exception cref="OperationCanceledException">when operation has been cancelled.</exception>
        /// </summary>
        /// <param name="cancellationToken">The cancellation token that will be checked prior to completing the returned task.</param>
        /// <returns>Application version directories information.</returns>
        private ImmutableArray<AppRemoteVersionDirInfo> Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // The cache belongs to the AppRemote passed in, so each remote keeps its own results,
            // and those results live as long as the remote does.
            var cache = appRemote.VersionDirsInfoCache;
            if (cache.ContainsKey(versionId))
            {
                // A cached result is returned without consulting the entries delegate again, so
                // changes made after the first query are not seen.
                return cache[versionId];
            }

            // Only entries whose DirInfo has a value are kept, in their original order. For
            // example, entries [file a, dir b, dir c] give [b, c], and a version with no
            // directories gives an empty result.
            var result = GetAppRemoteVersionEntriesInfo(appRemote, versionId, cancellationToken, null)
                .Where(x => x.DirInfo.HasValue)
                .Select(x => x.DirInfo.Value)
                .AsImmutable();

            // The result is stored only after the query has succeeded. If the lookup throws, for
            // example because the version is missing or the call was cancelled, nothing is cached
            // and the next call queries again. An empty result is cached like any other.
            cache[versionId] = result;

            return result;
        }

        /// <summary>
        /// The source of all version entries, which are filtered down to directories above.
        /// </summary>
        public GetAppRemoteVersionEntriesInfoDelegate GetAppRemoteVersionEntriesInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        ///     Initializes new instance of <see cref="GetAppRemoteVersionDirsInfo"/>.
        /// </summary>
        public GetAppRemoteVersionDirsInfo(
            GetAppRemoteVersionEntriesInfoDelegate getAppRemoteVersionEntriesInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Every dependency must be present when the instance is built.
            Assert.IsNotNull(getAppRemoteVersionEntriesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionEntriesInfo = getAppRemoteVersionEntriesInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        ///     Wraps <see cref="Execute"/>
        /// </summary>
        private ImmutableArray<AppRemoteVersionDirInfo> DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // These checks run before the try block, so a failing check reaches the caller without
            // being wrapped.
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
                    // With no handler, the not-found exception is rethrown. No cache entry was
                    // written for the version.
                    throw;
                }

                // The fallback from the handler is returned directly and is never added to the
                // cache. An exception thrown by the handler escapes this catch block without being
                // logged.
                var result = onAppRemoteVersionNotFound(ex);

                if (result == null)
                {
                    // A null fallback becomes the default value of the result type instead of
                    // being cast.
                    return default(ImmutableArray<AppRemoteVersionDirInfo>);
                }

                // A fallback of any other type makes this cast throw inside the catch block, so
                // the exception escapes unwrapped.
                return (ImmutableArray<AppRemoteVersionDirInfo>) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unchanged.
                LogInfo("GetAppRemoteVersionDirsInfo has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from the entries delegate is passed on as is.
                LogError("GetAppRemoteVersionDirsInfo failed due to other function failure.");

                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped in
                // FunctionFatalError.
                LogError("GetAppRemoteVersionDirsInfo finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        ///     Gets delegate for <see cref="GetAppRemoteVersionDirsInfo"/> function.
        /// </summary>
        public GetAppRemoteVersionDirsInfoDelegate GetDelegate()
        {
            // The delegate holds a reference to this instance and its dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory resolves the entries and logging delegates, builds an instance and
            // registers its delegate.
            builder.Register(context =>
                     new GetAppRemoteVersionDirsInfo(
                         context.Resolve<GetAppRemoteVersionEntriesInfoDelegate>(),
                         context.Resolve<LogDelegate>(),
                         context.Resolve<BeginLogRegionDelegate>(),
                         context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// The LogX helpers each set one LogMessageType, attach the optional exception and forward
        /// the message to Log.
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
