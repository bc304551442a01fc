/*
 * Fetches the label, changelog and optional start info of a remote app version from the API and
 * caches the result per version in the AppRemote's VersionMetaInfoCache. A cache miss calls
 * GetRawValue, which keeps retrying connection failures and turns an HTTP 404 into
 * AppRemoteVersionNotFound. Execute then converts the raw AppVersion into
 * AppRemoteVersionMetaInfo, and GetAppStartInfo builds the start info. DelegateExecute wraps all
 * of this the same way as the sibling functions: a not-found error goes to an optional handler,
 * cancellation is logged and rethrown, and other failures end as FunctionFatalError.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using System;
    using System.Threading;
    using TalteNo.Api;
    using TalteNo.Api.Models;
    using TalteNo.Core;
    using TalteNo.Core.CSharp;
    using Timeout = TalteNo.Core.Timeout;

    public class GetAppRemoteVersionMetaInfo
    {
        public IApiConnection ApiConnection { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }
        
        public GetAppRemoteVersionMetaInfo(
            IApiConnection apiConnection,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppRemoteVersionMetaInfo Execute(AppRemote appRemote, AppVersionId versionId,
            CancellationToken cancellationToken)
        {
            var cache = appRemote.VersionMetaInfoCache;

            // Only results that were fully built reach the cache. A 404, a cancellation or any
            // other exception leaves no entry, so the next call asks the API again.
            if (cache.ContainsKey(versionId))
            {
                return cache[versionId];
            }

            // The app is identified to the API by the AppRemote's Secret, not by the AppRemote
            // object itself.
            var rawData = GetRawValue(appRemote.Secret, versionId, cancellationToken);

            // A label is required because Text is built from it directly, while a null changelog
            // is allowed and maps to a null Text.
            Assert.IsNotNull(rawData.Label);

            // @formatter:off
            var metaInfo = new AppRemoteVersionMetaInfo(
                label: new Text(rawData.Label),
                changes: rawData.Changelog == null ? (Text?)null : new Text(rawData.Changelog),
                startInfo: GetAppStartInfo(rawData));
            // @formatter:on

            cache[versionId] = metaInfo;

            return metaInfo;
        }

        /// <summary>
        /// Returns null when MainExecutable is null, empty or whitespace. Arguments use the weaker
        /// IsNullOrEmpty test: "   " as MainExecutableArgs still becomes a Text, while "" or null
        /// leaves args null.
        /// </summary>
        private AppStartInfo? GetAppStartInfo(AppVersion raw)
        {
            if (string.IsNullOrWhiteSpace(raw.MainExecutable))
            {
                return null;
            }

            var path = new AppPath(raw.MainExecutable);
            Text? args = null;

            if (!string.IsNullOrEmpty(raw.MainExecutableArgs))
            {
                args = new Text(raw.MainExecutableArgs);
            }

            return new AppStartInfo(path, args);
        }

        /// <summary>
        /// Retries until a response arrives. Connection errors loop again a second later, with no
        /// retry limit; only cancellation, an API error response or an unexpected exception leaves
        /// the loop.
        /// </summary>
        private AppVersion GetRawValue(AppSecret secret, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // AppVersion is a struct here, so the nullable wrapper marks "no response yet" and
            // drives the loop.
            AppVersion? rawData = null;

            while (!rawData.HasValue)
            {
                // Checked at the top of every pass. The one-second WaitOne below returns early on
                // cancellation, so a cancel during the back-off throws here on the next pass.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The secret and version id are cast to the API's string and int forms. Each
                    // attempt has its own 15-second timeout, and the third argument is passed as
                    // null.
                    rawData = ApiConnection.GetAppVersion((string) secret, (int) versionId, null, new Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // NOTE: just try again
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException ex)
                {
                    // Only 404 is mapped to the domain not-found error. Any other status rethrows
                    // the ApiResponseException, which DelegateExecute logs and wraps in
                    // FunctionFatalError.
                    switch (ex.StatusCode)
                    {
                        case 404:
                            throw new AppRemoteVersionNotFound(secret, versionId, null);
                        default:
                            throw;
                    }
                }
            }

            return rawData.Value;
        }

        private AppRemoteVersionMetaInfo DelegateExecute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));
            // Validation happens outside the try, so invalid arguments propagate unlogged and
            // unwrapped.
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound ex)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                var result = onAppRemoteVersionNotFound(ex);

                if (result == null)
                {
                    // A null from the handler returns the default value of
                    // AppRemoteVersionMetaInfo. Any other result must be castable to that type, or
                    // the cast throws out of this catch block unhandled by the clauses below.
                    return default(AppRemoteVersionMetaInfo);
                }

                return (AppRemoteVersionMetaInfo) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetAppRemoteVersionMetaInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetAppRemoteVersionMetaInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppRemoteVersionMetaInfo)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetAppRemoteVersionMetaInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution builds a fresh instance bound to the container's IApiConnection,
            // logger and region delegates.
            builder.Register<GetAppRemoteVersionMetaInfoDelegate>(context =>
                new GetAppRemoteVersionMetaInfo(
                    context.Resolve<IApiConnection>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        #region Logger

        /// <summary>
        /// Each helper wraps the message and an optional exception in a LogMessage of one fixed
        /// level and hands it to Log.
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

        #endregion
    }
}
