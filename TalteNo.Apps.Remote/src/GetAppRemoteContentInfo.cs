/*
 * Builds the content description of one remote app version from two API calls: a content summary
 * and a list of resource URLs. From these it derives the file list, the unpack info, the optional
 * chunk hashes, the download sources and the total size. Results are cached on the AppRemote per
 * version id, and a version that is not found is cached as null, so later calls answer without a
 * request. Both API calls retry connection failures once a second until cancelled and map certain
 * HTTP status codes to typed exceptions. DelegateExecute, exposed through GetDelegate and
 * RegisterInContainer, adds caller-supplied handlers for those exceptions, logging, and wrapping
 * of unexpected errors in FunctionFatalError.
 */
using System;
using System.Linq;
using TalteNo.Api;
using System.Threading;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using Autofac;
using TalteNo.Api.Models;
using TalteNo.Network;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    ///     Creates a <see cref="GetAppRemoteContentInfoDelegate" /> based on the given function parameters.
    /// </summary>
    public class GetAppRemoteContentInfo
    {
        /// <summary>
        /// Builds the content description of one version, caching both successes and not-found
        /// results per versionId in the remote's own cache. Apart from cancellation and response
        /// errors, it retries until the service answers.
        /// </summary>
        private AppRemotePackageInfo Execute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            CancellationToken cancellationToken)
        {
            // The cache belongs to the AppRemote instance and is keyed by versionId alone. Once an
            // entry exists, the licenseSecret and password of later calls are not sent.
            var cache = appRemote.ContentInfoCache;

            // A cached value is returned at once. A cached null means an earlier call got a
            // not-found answer, so the same exception is thrown again without asking the service.
            if (cache.ContainsKey(versionId))
            {
                AppRemotePackageInfo? info = cache[versionId];

                if (info != null)
                {
                    return info.Value;
                }

                // Cached not-found entries end up here, and this exception is thrown outside the
                // try block, so the null entry is not written again.
                throw new AppRemoteVersionNotFound(appRemote.Secret, versionId);
            }

            try
            {
                // Builds the value "Bearer <key>" only when the remote has an auth key. It goes to
                // the pack1 unpack info and the sources info, not to the two API calls below.
                var authKey = appRemote.AuthKey.HasValue
                    ? new Text($"Bearer {appRemote.AuthKey.Value}")
                    : (Text?) null;

                // The summary is requested before the URLs. A 404 on either call ends in the catch
                // below, which caches the version as not found.
                AppContentSummary? rawApp = GetRawValue(
                    appRemote.Secret,
                    versionId,
                    cancellationToken);

                // This call may also throw InvalidAppPassword on a 403. That case is not cached,
                // so a later call with a different password asks the service again.
                ImmutableArray<ResourceUrl> rawUrls = GetRawUrlsValue(
                    appRemote.Secret,
                    versionId,
                    licenseSecret,
                    password,
                    cancellationToken);

                // The projection is lazy. It is materialized only after unpack and chunk info are
                // built, so an invalid path surfaces at that later point. Entries ending in "/" are
                // directories, not files in the package, so they get no file info.
                var filesInfo = rawApp.Value.Files.Where(x => !x.Path.EndsWith("/")).Select(
                    x => (AppRemotePackageFileInfo) GetDataFileInfo(x.Path, versionId));

                // The package size reported by the summary, in bytes. It is used both for the
                // sources info and for the final info.
                var size = new BytesCount(rawApp.Value.Size);

                AppRemotePackageUnpackInfo? unpackInfo = null;

                // The unpack password is fetched before the compression method is checked, so it
                // is requested for both supported methods.
                var unpackPassword = GetAppRemotePackageUnpackPassword(appRemote, versionId);

                // Only "zip" and "pack1" are handled. Any other compression method leaves
                // unpackInfo null, and the assert below rejects it.
                if (rawApp.Value.CompressionMethod == "zip")
                {
                    unpackInfo = (AppRemotePackageUnpackInfo) new AppRemoteZipUnpackInfo(
                        new AppRemoteZipUnpackPassword((string) unpackPassword));
                }
                else if (rawApp.Value.CompressionMethod == "pack1")
                {
                    // Pack1 unpack info is built from the meta URL of every resource URL, with the
                    // auth header. It gets null for its two handlers, so its typed exceptions
                    // propagate out of this method.
                    unpackInfo = (AppRemotePackageUnpackInfo) GetAppRemotePack1UnpackInfoB(
                        rawUrls.Select(GetMetaUrl).AsImmutable(),
                        new AppRemotePack1UnpackPassword((string) unpackPassword),
                        authKey,
                        cancellationToken,
                        null,
                        null);
                }

                // Guards the unpackInfo.Value read below, in case the compression method matched
                // neither branch.
                Assert.IsNotNull(unpackInfo);

                AppRemotePackageChunksInfo? chunksInfo = null;
                // An empty hash list means the package has no chunk info, and chunksInfo stays
                // null in the result. Otherwise every hash string must be non-null and is parsed
                // with the injected parser.
                if (rawApp.Value.Chunks.Hashes.Length > 0)
                {
                    chunksInfo = new AppRemotePackageChunksInfo(
                        new BytesCount(rawApp.Value.Chunks.Size),
                        rawApp
                            .Value.Chunks.Hashes.Select(x =>
                            {
                                Assert.IsNotNull(x);
                                return ParseAppRemoteHash(new Text(x));
                            }).AsImmutable());
                }

                // Materializing the file list here runs the lazy projection. An invalid file path
                // throws at this point, after the unpack and chunk info are built, and nothing has
                // been cached yet.
                var filesInfoOrdered = filesInfo.AsImmutable();
                // Download sources are derived from the same raw URLs, the total size and the
                // optional auth header.
                var sourcesInfo = GetAppRemotePackageSourcesInfo(
                    rawUrls,
                    size,
                    authKey);

                var info = new AppRemotePackageInfo(
                    filesInfoOrdered,
                    unpackInfo.Value,
                    sourcesInfo,
                    chunksInfo,
                    size);

                // Stored only after every part has been built. An exception at any earlier step
                // leaves no entry, except for the not-found case below.
                cache[versionId] = info;

                return info;
            }
            catch (AppRemoteVersionNotFound)
            {
                // Marks the version as not found before rethrowing, so the cache check at the top
                // throws without a request next time.
                cache[versionId] = null;
                throw;
            }
        }

        /// <summary>
        /// Every resource URL must have a meta URL. A string that is not a valid absolute URI makes
        /// the Uri constructor throw, and DelegateExecute turns that into FunctionFatalError.
        /// </summary>
        private HttpAddress GetMetaUrl(ResourceUrl raw)
        {
            Assert.IsNotNull(raw.MetaUrl);
            return new HttpAddress(new Uri(raw.MetaUrl));
        }

        /// <summary>
        /// Pairs a raw package path with the version it belongs to.
        /// </summary>
        private AppRemotePackageDataFileInfo GetDataFileInfo(string raw, AppVersionId versionId)
        {
            Assert.IsNotNull(raw);
            return new AppRemotePackageDataFileInfo(new AppPath(raw), versionId);
        }

        private AppContentSummary GetRawValue(
            AppSecret secret,
            AppVersionId versionId,
            CancellationToken cancellationToken)
        {
            AppContentSummary? appContentSummary = null;
            // Retries with no limit, a second apart. Connection errors go into another attempt.
            // Only cancellation, checked before each attempt, or a response error ends the loop
            // without a result.
            while (!appContentSummary.HasValue)
            {
                // Checked before each attempt. Together with the cancellable wait below, it ends
                // the retry loop soon after cancellation, with OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Each attempt has its own 15 second timeout. The loop ends only once a
                    // summary has been assigned.
                    appContentSummary = ApiConnection.GetAppVersionContentSummary(
                        (string) secret,
                        (int) versionId,
                        new Timeout(TimeSpan.FromSeconds(15f)),
                        cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // The wait returns early when the token is cancelled, and the check at the top
                    // of the next iteration then throws.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    // A 404 means the version does not exist and becomes the typed exception that
                    // Execute caches. Any other status code is rethrown unchanged.
                    if (exception.StatusCode == 404)
                    {
                        throw new AppRemoteVersionNotFound(secret, versionId);
                    }

                    throw;
                }
            }

            return appContentSummary.Value;
        }

        private ImmutableArray<ResourceUrl> GetRawUrlsValue(
            AppSecret secret,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            CancellationToken cancellationToken)
        {
            ImmutableArray<ResourceUrl>? resourceUrls = null;

            // The country code is resolved once, before the loop, so every retry sends the same
            // value. When it is absent, null is sent.
            Text? countryCode = GetCountryCode(); 

            while (!resourceUrls.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Optional values are sent as null when absent. Retry, timeout and
                    // cancellation behave as in GetRawValue.
                    resourceUrls = ApiConnection.GetAppVersionContentUrls(
                        (string) secret,
                        (int) versionId,
                        countryCode.HasValue ? (string) countryCode.Value : null,
                        licenseSecret.HasValue ? (string) licenseSecret.Value : null,
                        password.HasValue ? (string) password.Value : null,
                        new Timeout(TimeSpan.FromSeconds(15f)),
                        cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    // A 403 from the URL request means the credentials were rejected, and it
                    // becomes InvalidAppPassword.
                    if (exception.StatusCode == 403)
                    {
                        throw new InvalidAppPassword();
                    }
                    // As in the summary loop, other status codes are rethrown.
                    if(exception.StatusCode == 404)
                    {
                        throw new AppRemoteVersionNotFound(secret, versionId);
                    }

                    throw;
                }
            }

            return resourceUrls.Value;
        }

        /// <summary>
        /// API client used by both raw requests, GetRawValue and GetRawUrlsValue.
        /// </summary>
        public IApiConnection ApiConnection { get; }

        public GetAppRemotePackageUnpackPasswordDelegate GetAppRemotePackageUnpackPassword { get; }

        public GetAppRemotePack1UnpackInfoBDelegate GetAppRemotePack1UnpackInfoB { get; }

        public GetAppRemotePackageSourcesInfoDelegate GetAppRemotePackageSourcesInfo { get; }

        public GetCountryCodeDelegate GetCountryCode { get; }

        public ParseAppRemoteHashDelegate ParseAppRemoteHash { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null here, so Execute and its helpers call them without
        /// checks.
        /// </summary>
        public GetAppRemoteContentInfo(
            IApiConnection apiConnection,
            GetAppRemotePackageUnpackPasswordDelegate getAppRemotePackageUnpackPassword,
            GetAppRemotePack1UnpackInfoBDelegate getAppRemotePack1UnpackInfoB,
            GetAppRemotePackageSourcesInfoDelegate getAppRemotePackageSourcesInfo,
            GetCountryCodeDelegate getCountryCode,
            ParseAppRemoteHashDelegate parseAppRemoteHash,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(getAppRemotePackageUnpackPassword);
            Assert.IsNotNull(getAppRemotePack1UnpackInfoB);
            Assert.IsNotNull(getAppRemotePackageSourcesInfo);
            Assert.IsNotNull(getCountryCode);
            Assert.IsNotNull(parseAppRemoteHash);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ApiConnection = apiConnection;
            GetAppRemotePackageUnpackPassword = getAppRemotePackageUnpackPassword;
            GetAppRemotePack1UnpackInfoB = getAppRemotePack1UnpackInfoB;
            GetAppRemotePackageSourcesInfo = getAppRemotePackageSourcesInfo;
            GetCountryCode = getCountryCode;
            ParseAppRemoteHash = parseAppRemoteHash;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        // ReSharper disable once InconsistentNaming
        private AppRemotePackageInfo DelegateExecute(
            AppRemote appRemote,
            AppVersionId versionId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Checked before the try block, so argument errors are neither logged nor wrapped in
            // FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));

            AppRemotePackageInfo contentInfo;

            try
            {
                contentInfo = Execute(
                    appRemote,
                    versionId,
                    licenseSecret,
                    password,
                    cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                // With no handler, the typed exception goes to the caller unchanged. This is the
                // path GetAppRemoteContentDataFileInfo relies on when it passes nulls.
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }
                var result = onAppRemoteVersionNotFound(exception);
                // AppRemotePackageInfo is a struct, so a null handler result becomes
                // default(AppRemotePackageInfo) instead of being cast. The same pattern repeats
                // for the other three handlers.
                contentInfo = result != null ? (AppRemotePackageInfo) result : default(AppRemotePackageInfo);
            }
            catch (InvalidAppPassword exception)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var result = onInvalidAppPassword(exception);
                contentInfo = result != null ? (AppRemotePackageInfo) result : default(AppRemotePackageInfo);
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                var result = onInvalidAppAuthKey(exception);
                contentInfo = result != null ? (AppRemotePackageInfo) result : default(AppRemotePackageInfo);
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                var result = onExpiredAppAuthKey(exception);
                contentInfo = result != null ? (AppRemotePackageInfo) result : default(AppRemotePackageInfo);
            }
            catch (OperationCanceledException)
            {
                // Caught before the general Exception clause so that cancellation reaches the
                // caller as cancellation, not as a fatal error.
                LogInfo("GetAppRemoteContentInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already wrapped by a nested function, so it is only logged and rethrown.
                LogError("GetAppRemoteContentInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Everything else, including response errors other than 403 and 404 and invalid
                // URIs, is logged and wrapped in FunctionFatalError.
                LogError("GetAppRemoteContentInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }

            return contentInfo;
        }
        
        /// <summary>
        ///     Creates a <see cref="GetAppRemoteContentInfoDelegate"/> based on the given function parameters.
        /// </summary>
        public GetAppRemoteContentInfoDelegate GetDelegate()
        {
            // The returned delegate is bound to this instance, including its dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the delegate type, built from nine resolved dependencies. Each run of the
            // factory creates a new instance.
            builder
                .Register(context =>
                        new GetAppRemoteContentInfo(
                                context.Resolve<IApiConnection>(),
                                context.Resolve<GetAppRemotePackageUnpackPasswordDelegate>(),
                                context.Resolve<GetAppRemotePack1UnpackInfoBDelegate>(),
                                context.Resolve<GetAppRemotePackageSourcesInfoDelegate>(),
                                context.Resolve<GetCountryCodeDelegate>(),
                                context.Resolve<ParseAppRemoteHashDelegate>(),
                                context.Resolve<LogDelegate>(),
                                context.Resolve<BeginLogRegionDelegate>(),
                                context.Resolve<EndLogRegionDelegate>())
                            .GetDelegate());
        }

        /// <summary>
        /// Each helper sends a LogMessage at one fixed level to the injected Log delegate.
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
