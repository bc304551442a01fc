/*
 * Builds the description of the package that moves an app from one version to another: its file
 * list, how to unpack it, where to download it and its chunk hashes. Execute first checks a cache
 * kept on the AppRemote, keyed by the source/target version pair. On a miss it resolves a patch
 * link when the versions are not consecutive, then fetches the diff summary and the download URLs
 * through retrying loops. It turns these into an AppRemotePackageInfo and caches it.
 * DelegateExecute is the public entry, handed out by GetDelegate and registered with Autofac. It
 * validates arguments, routes known failures to optional handlers and wraps every other exception
 * in FunctionFatalError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;
using TalteNo.Network;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteDiffInfo
    {
        /// <summary>
        /// Source of the version, diff summary and diff URL requests; every call passes an explicit
        /// 15-second timeout.
        /// </summary>
        [NotNull] public IApiConnection ApiConnection { get; }

        [NotNull] public GetAppRemotePackageUnpackPasswordDelegate GetAppRemotePackageUnpackPassword { get; }

        [NotNull] public GetAppRemotePack1UnpackInfoBDelegate GetAppRemotePack1UnpackInfoB { get; }

        [NotNull] public GetAppRemotePackageSourcesInfoDelegate GetAppRemotePackageSourcesInfo { get; }

        /// <summary>
        /// Called once per GetRawUrlsValue call, before its retry loop, so every retry sends the
        /// same country code.
        /// </summary>
        [NotNull] public GetCountryCodeDelegate GetCountryCode { get; }

        /// <summary>
        /// Turns each chunk hash string from the diff summary into the hash value stored in the
        /// chunks info.
        /// </summary>
        [NotNull] public ParseAppRemoteHashDelegate ParseAppRemoteHash { get; }

        [NotNull] public LogDelegate Log { get; }

        [NotNull] public BeginLogRegionDelegate BeginLogRegion { get; }

        [NotNull] public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is asserted non-null before being stored, so the members can be invoked
        /// later without null checks.
        /// </summary>
        public GetAppRemoteDiffInfo(
            [NotNull] IApiConnection apiConnection,
            [NotNull] GetAppRemotePackageUnpackPasswordDelegate getAppRemotePackageUnpackPassword,
            [NotNull] GetAppRemotePack1UnpackInfoBDelegate getAppRemotePack1UnpackInfoB,
            [NotNull] GetAppRemotePackageSourcesInfoDelegate getAppRemotePackageSourcesInfo,
            [NotNull] GetCountryCodeDelegate getCountryCode,
            [NotNull] ParseAppRemoteHashDelegate parseAppRemoteHash,
            [NotNull] LogDelegate log,
            [NotNull] BeginLogRegionDelegate beginLogRegion,
            [NotNull] EndLogRegionDelegate endLogRegion)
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

        private AppRemotePackageInfo Execute(AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            CancellationToken cancellationToken)
        {
            var versionsDiffCache = appRemote.DiffInfoCache;

            // A cached result is returned without any network call, so a later change on the
            // server for the same version pair is not seen by this AppRemote.
            if (versionsDiffCache.ContainsKey(versionPatchLinkId))
            {
                return versionsDiffCache[versionPatchLinkId];
            }
            
            // The header value is "Bearer " followed by the key, or null when the remote has no
            // auth key; it goes to the pack1 unpack info and the package sources.
            var authorization = appRemote.AuthKey.HasValue
                ? new Text($"Bearer {appRemote.AuthKey.Value}")
                : (Text?) null;

            int? patchLinkId = null;
            // Consecutive versions use the plain diff endpoints with no patch link. For example,
            // source 4 and target 5 skip this block. Source 3 and target 5 fetch version 3's
            // outgoing patch links and pick the one targeting 5; if none exists,
            // AppRemoteVersionPatchLinkNotFound is thrown.
            if (versionPatchLinkId.TargetVersionId - 1 != versionPatchLinkId.SourceVersionId)
            {
                var patchLink = ApiConnection.GetAppVersion(appRemote.Secret, versionPatchLinkId.SourceVersionId, null,
                        new Timeout(TimeSpan.FromSeconds(15)), cancellationToken).PatchLinks.Outgoing
                    .FirstOrNull(x => x.TargetVersion == versionPatchLinkId.TargetVersionId);
                if (!patchLink.HasValue)
                {
                    throw new AppRemoteVersionPatchLinkNotFound(appRemote.Secret, versionPatchLinkId);
                }

                patchLinkId = patchLink.Value.Id;
            }

            // The summary is fetched before the URLs, so a missing summary fails without asking
            // for URLs; a null from either call means the server answered 404.
            AppDiffSummary? rawResponse = GetRawValue(appRemote.Secret,
                versionPatchLinkId.TargetVersionId, patchLinkId, cancellationToken);

            if (!rawResponse.HasValue)
            {
                throw new AppRemoteVersionPatchLinkNotFound(appRemote.Secret, versionPatchLinkId);
            }

            AppDiffSummary raw = rawResponse.Value;

            ImmutableArray<ResourceUrl>? rawUrlsResponse = GetRawUrlsValue(appRemote.Secret,
                versionPatchLinkId.TargetVersionId, patchLinkId,
                licenseSecret, password, cancellationToken);

            if (!rawUrlsResponse.HasValue)
            {
                throw new AppRemoteVersionPatchLinkNotFound(appRemote.Secret, versionPatchLinkId);
            }

            ImmutableArray<ResourceUrl> rawUrls = rawUrlsResponse.Value;

            // Empty entries and entries ending in "/" are dropped, so only file paths become data
            // files tied to the target version.
            IEnumerable<AppRemotePackageFileInfo> addedFiles = raw.AddedFiles
                .Where(x => !string.IsNullOrEmpty(x) && !x.EndsWith("/"))
                .Select(x => (AppRemotePackageFileInfo) GetDataFileInfo(x, versionPatchLinkId));

            ImmutableArray<string> unchangedFiles = raw.UnchangedFiles;
            IEnumerable<AppRemotePackageFileInfo> modifiedFiles = raw.ModifiedFiles
                .Where(x => !string.IsNullOrEmpty(x) && !x.EndsWith("/"))
                .Select(x => (AppRemotePackageFileInfo) GetPatchFileInfo(x, unchangedFiles.Contains(x), versionPatchLinkId));

            // The same size value is given to the package sources and to the final package info.
            var packageSize = new BytesCount(raw.Size);

            AppRemotePackageUnpackInfo? unpackInfo = null;
            // The unpack password is fetched for the target version whatever the compression
            // method is.
            Text packageUnpackPassword = GetAppRemotePackageUnpackPassword(appRemote, versionPatchLinkId.TargetVersionId);
            if (raw.CompressionMethod == "zip")
            {
                unpackInfo = new AppRemoteZipUnpackInfo(
                    new AppRemoteZipUnpackPassword(packageUnpackPassword));
            }
            else if (raw.CompressionMethod == "pack1")
            {
                // For pack1, each download URL's meta address is parsed and passed on together
                // with the password and authorization header.
                unpackInfo = GetAppRemotePack1UnpackInfoB(
                    rawUrls.Select(GetMetaUrl).AsImmutable(),
                    new AppRemotePack1UnpackPassword(packageUnpackPassword),
                    authorization,
                    cancellationToken);
            }

            // Only "zip" and "pack1" set unpackInfo; any other compression method reaches this
            // assert with null.
            Assert.IsNotNull(unpackInfo);

            AppRemotePackageChunksInfo? chunksInfo = null;
            // Chunk info is built only when the summary lists at least one hash, and is null
            // otherwise.
            if (raw.Chunks.Hashes.Length > 0)
            {
                chunksInfo = new AppRemotePackageChunksInfo(
                    new BytesCount(raw.Chunks.Size),
                    raw.Chunks.Hashes.Select(x =>
                    {
                        Assert.IsNotNull(x);
                        return ParseAppRemoteHash(new Text(x));
                    }).AsImmutable());
            }

            // Added files come first, then modified files, each group keeping the summary's order.
            ImmutableArray<AppRemotePackageFileInfo> files = addedFiles.Concat(modifiedFiles)
                .AsImmutable();

            ImmutableArray<AppRemotePackageSourceInfo> sources = GetAppRemotePackageSourcesInfo(rawUrls,
                packageSize, authorization);

            var versionDiff = new AppRemotePackageInfo(files, unpackInfo.Value,
                sources, chunksInfo, packageSize);
            // Stored by indexer, so a duplicate key is overwritten rather than throwing.
            versionsDiffCache[versionPatchLinkId] = versionDiff;

            return versionDiff;
        }

        private HttpAddress GetMetaUrl(ResourceUrl raw)
        {
            // A null MetaUrl fails the assert. A malformed one makes the Uri constructor throw,
            // which DelegateExecute reports as FunctionFatalError.
            Assert.IsNotNull(raw.MetaUrl);
            var metaUrl = new HttpAddress(new Uri(raw.MetaUrl));
            return metaUrl;
        }

        private AppRemotePackageDataFileInfo GetDataFileInfo(string raw, AppVersionPatchLinkId versionPatchLinkId)
        {
            Assert.IsNotNull(raw);
            // Added files are whole files taken from the target version, so only the target id is
            // recorded.
            return new AppRemotePackageDataFileInfo(new AppPath(raw),
                versionPatchLinkId.TargetVersionId);
        }

        private AppRemotePackagePatchFileInfo GetPatchFileInfo(string raw,
            bool isPatchEmpty, AppVersionPatchLinkId versionPatchLinkId)
        {
            Assert.IsNotNull(raw);
            // Modified files are patches, so both the source and target ids are recorded along
            // with the empty-patch flag.
            return new AppRemotePackagePatchFileInfo(new AppPath(raw),
                versionPatchLinkId.SourceVersionId, versionPatchLinkId.TargetVersionId, isPatchEmpty);
        }

        private AppDiffSummary? GetRawValue(AppSecret secret, AppVersionId targetVersionId,
            int? patchLinkId, CancellationToken cancellationToken)
        {
            AppDiffSummary? rawResponse = null;
            // Loops until a summary arrives: connection errors are swallowed and the request is
            // repeated after a short pause, with no attempt limit; cancellation, a 404 or any other
            // response error ends it early.
            while (!rawResponse.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    rawResponse = patchLinkId.HasValue
                        ? ApiConnection.GetAppVersionPatchLinkDiffSummary(secret, targetVersionId, patchLinkId.Value,
                            new Timeout(TimeSpan.FromSeconds(15)), cancellationToken)
                        : ApiConnection.GetAppVersionDiffSummary(secret, targetVersionId,
                            new Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // Waits up to one second, or less if cancellation is signalled; the loop then
                    // checks the token again before retrying.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException e)
                {
                    if (e.StatusCode == 404)
                    {
                        // A 404 means no diff exists for this target or patch link; Execute turns
                        // the null into AppRemoteVersionPatchLinkNotFound.
                        return null;
                    }

                    throw;
                }
            }

            return rawResponse.Value;
        }

        private ImmutableArray<ResourceUrl>? GetRawUrlsValue(AppSecret secret,
            AppVersionId targetVersionId, int? patchLinkId, AppLicenseSecret? licenseSecret,
            AppPassword? password, CancellationToken cancellationToken)
        {
            ImmutableArray<ResourceUrl>? rawResponse = null;
            Text? countryCode = GetCountryCode();

            // Uses the same retry pattern as GetRawValue. The patch-link variant is used when a
            // patch link id was resolved, and the plain variant otherwise.
            while (!rawResponse.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    rawResponse = patchLinkId.HasValue
                        ? ApiConnection.GetAppVersionPatchLinkDiffUrls(secret, targetVersionId, patchLinkId.Value,
                            countryCode, licenseSecret, password,
                            new Timeout(TimeSpan.FromSeconds(15)), cancellationToken)
                        : ApiConnection.GetAppVersionDiffUrls(secret, targetVersionId,
                            countryCode, licenseSecret, password,
                            new Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException e)
                {
                    if (e.StatusCode == 403)
                    {
                        // A 403 is reported as a wrong password, which DelegateExecute routes to
                        // onInvalidAppPassword.
                        throw new InvalidAppPassword();
                    }

                    if (e.StatusCode == 404)
                    {
                        // rawResponse can only be null inside the loop, so this returns null;
                        // Execute treats that as a missing patch link.
                        return rawResponse;
                    }

                    throw;
                }
            }

            return rawResponse.Value;
        }

        public GetAppRemoteDiffInfoDelegate GetDelegate()
        {
            // The returned delegate is bound to this instance, so it keeps the injected
            // dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The container serves the delegate, not the class; each resolution builds a new
            // instance from the resolved dependencies.
            builder.Register(context => new GetAppRemoteDiffInfo(
                context.Resolve<IApiConnection>(),
                context.Resolve<GetAppRemotePackageUnpackPasswordDelegate>(),
                context.Resolve<GetAppRemotePack1UnpackInfoBDelegate>(),
                context.Resolve<GetAppRemotePackageSourcesInfoDelegate>(),
                context.Resolve<GetCountryCodeDelegate>(),
                context.Resolve<ParseAppRemoteHashDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private AppRemotePackageInfo DelegateExecute(AppRemote appRemote,
            AppVersionPatchLinkId versionPatchLinkId,
            AppLicenseSecret? licenseSecret,
            AppPassword? password,
            CancellationToken cancellationToken,
            HandleExceptionAndReturnDelegate<AppRemoteVersionPatchLinkNotFound> onAppRemoteVersionPatchLinkNotFound,
            HandleExceptionAndReturnDelegate<InvalidAppPassword> onInvalidAppPassword,
            HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey,
            HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            // Arguments are validated before the try block, so a validation failure is not wrapped
            // in FunctionFatalError.
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionPatchLinkId, nameof(versionPatchLinkId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));

            try
            {
                return Execute(appRemote, versionPatchLinkId, licenseSecret, password, cancellationToken);
            }
            catch (AppRemoteVersionPatchLinkNotFound e)
            {
                // With no handler the exception propagates unchanged. A handler returning null
                // yields the default AppRemotePackageInfo; any other result is cast to
                // AppRemotePackageInfo.
                if (onAppRemoteVersionPatchLinkNotFound == null)
                {
                    throw;
                }

                var ret = onAppRemoteVersionPatchLinkNotFound(e);
                return ret == null ? default : (AppRemotePackageInfo) ret;
            }
            catch (InvalidAppPassword e)
            {
                if (onInvalidAppPassword == null)
                {
                    throw;
                }

                var ret = onInvalidAppPassword(e);
                return ret == null ? default : (AppRemotePackageInfo) ret;
            }
            catch (InvalidAppAuthKey e)
            {
                // Auth key failures come from the network calls inside Execute and follow the same
                // handler rule as the two cases above.
                if (onInvalidAppAuthKey == null) throw;
                var ret = onInvalidAppAuthKey(e);
                return ret == null ? default : (AppRemotePackageInfo) ret;
            }
            catch (ExpiredAppAuthKey e)
            {
                if (onExpiredAppAuthKey == null) throw;
                var ret = onExpiredAppAuthKey(e);
                return ret == null ? default : (AppRemotePackageInfo) ret;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged as info and rethrown as is, not treated as a fatal error.
                LogInfo("GetAppRemoteDiffInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested function is logged and rethrown without being
                // wrapped again.
                LogError("GetAppRemoteDiffInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception, including the retry loops' rethrown response errors, is
                // logged with its details and wrapped in FunctionFatalError.
                LogError("GetAppRemoteDiffInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        #region Log Methods

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of a fixed level
        /// and passes it to the injected Log delegate.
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
