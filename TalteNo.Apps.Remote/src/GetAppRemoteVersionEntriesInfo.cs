/*
 * Lists the files and directories of one remote app version and caches the list on the AppRemote
 * object, so later calls for the same version skip the network. A call enters through the delegate
 * from GetDelegate, which checks arguments and sorts exceptions. Execute then looks in the cache,
 * and GetValue asks the API for the content summary, falling back to the diff summary when that
 * answers 404. Both requests retry connection failures until the token is cancelled. A trailing
 * slash marks a directory entry, and only file entries from the content summary get a parsed hash
 * and a size.
 */
using System;
using System.Linq;
using System.Threading;
using Autofac;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemoteVersionEntriesInfo
    {
        /// <summary>
        /// The cache lives on the AppRemote, not on this object, so every delegate instance given
        /// the same remote shares it. A failed lookup throws before the store below, so nothing is
        /// cached for it and the next call asks the API again.
        /// </summary>
        private ImmutableArray<AppRemoteVersionEntryInfo> Execute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            var cache = appRemote.VersionEntriesInfoCache;

            if (cache.ContainsKey(versionId))
            {
                return cache[versionId];
            }

            var value = GetValue(appRemote, versionId, cancellationToken);

            cache[versionId] = value;

            return value;
        }

        private ImmutableArray<AppRemoteVersionEntryInfo> GetValue(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken)
        {
            // First try to use new json format for version content summary.

            try
            {
                return GetValue(appRemote.Secret, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound)
            {
                // Or try to use json format for diff summary as entire version content summary.
            }

            // Reached only after a 404 for the content summary. A 404 here as well throws
            // AppRemoteVersionNotFound out of Execute, and any other response error propagates
            // with no further fallback.
            return GetValueFromDiffSummary(appRemote.Secret, versionId, cancellationToken);
        }

        private ImmutableArray<AppRemoteVersionEntryInfo> GetValue(AppSecret secret, AppVersionId versionId, CancellationToken cancellationToken)
        {
            var files = GetRawValue(secret, versionId, cancellationToken).Files;

            return files.Select(this.GetEntryInfo).AsImmutable();
        }

        private ImmutableArray<AppRemoteVersionEntryInfo> GetValueFromDiffSummary(AppSecret secret, AppVersionId versionId, CancellationToken cancellationToken)
        {
            var content = GetRawDiffSummaryValue(secret, versionId, cancellationToken);

            // Added, modified and unchanged lists together make up the whole version. Distinct
            // drops a path named in more than one list, but it compares the raw strings before the
            // trailing slash is trimmed, so "data/" and "data" would both survive.
            return content.AddedFiles.Concat(content.ModifiedFiles).Concat(content.UnchangedFiles).Distinct().Select(this.GetEntryInfoFromDiffSummary).AsImmutable();
        }

        private AppRemoteVersionEntryInfo GetEntryInfo(AppContentSummaryFile raw)
        {
            Assert.IsNotNull(raw.Path);

            // The slash is trimmed for the AppPath but still tested on raw.Path below: "assets/"
            // gives a directory entry with path "assets", while "assets/a.png" becomes a file
            // entry.
            var path = new AppPath(raw.Path.TrimEnd('/'));

            if (raw.Path.EndsWith("/"))
            {
                return new AppRemoteVersionDirInfo(path);
            }

            // Only file entries need a hash, since a directory entry has already returned. The
            // hash text is parsed by the injected ParseAppRemoteHash delegate.
            Assert.IsNotNull(raw.Hash);

            Hash hash = this.ParseAppRemoteHash(new Text(raw.Hash));

            return new AppRemoteVersionFileInfo(path, hash, new BytesCount(raw.Size));
        }

        private AppRemoteVersionEntryInfo GetEntryInfoFromDiffSummary(string raw)
        {
            Assert.IsNotNull(raw);

            var path = new AppPath(raw.TrimEnd('/'));

            if (raw.EndsWith("/"))
            {
                return new AppRemoteVersionDirInfo(path);
            }

            // The diff summary holds only paths, so file entries built from it carry null for both
            // hash and size.
            return new AppRemoteVersionFileInfo(path, null, null);
        }

        private AppContentSummary GetRawValue(AppSecret secret, AppVersionId versionId, CancellationToken cancellationToken)
        {
            AppContentSummary? content = null;

            // Connection failures retry with no limit, a second apart. The loop ends on success,
            // cancellation, any response error, or an exception type not caught here.
            while (!content.HasValue)
            {
                // Checked on every pass so that a cancellation ends the loop at the next turn.
                // WaitOne on the token's handle returns early once the token is cancelled, so the
                // one-second pause does not delay this.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Each attempt is bounded by its own 15-second timeout, while the loop as a
                    // whole has no overall limit.
                    content = ApiConnection.GetAppVersionContentSummary((string) secret, (int) versionId, new global::TalteNo.Core.Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // retry
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    // A 404 becomes AppRemoteVersionNotFound, which GetValue uses to choose the
                    // fallback format. Any other status is rethrown to the caller.
                    if (exception.StatusCode == 404)
                    {
                        throw new AppRemoteVersionNotFound(secret, versionId, null);
                    }

                    throw;
                }
            }

            return content.Value;
        }

        /// <summary>
        /// Same retry and 404 handling as GetRawValue, run against the diff summary request.
        /// </summary>
        private AppDiffSummary GetRawDiffSummaryValue(AppSecret secret, AppVersionId versionId, CancellationToken cancellationToken)
        {
            AppDiffSummary? content = null;

            while (!content.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    content = ApiConnection.GetAppVersionDiffSummary((string) secret, (int) versionId, new global::TalteNo.Core.Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // retry
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    if (exception.StatusCode == 404)
                    {
                        throw new AppRemoteVersionNotFound(secret, versionId, null);
                    }

                    throw;
                }
            }

            return content.Value;
        }

        public IApiConnection ApiConnection { get; }

        public ParseAppRemoteHashDelegate ParseAppRemoteHash { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All five dependencies are asserted non-null here, so the other members use them without
        /// checks.
        /// </summary>
        public GetAppRemoteVersionEntriesInfo(IApiConnection apiConnection, ParseAppRemoteHashDelegate parseAppRemoteHash, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(parseAppRemoteHash);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ApiConnection = apiConnection;
            ParseAppRemoteHash = parseAppRemoteHash;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// A not-found version goes to the optional handler, whose object result must be null or an
        /// ImmutableArray of entries; null maps to the default array. Cancellation and
        /// FunctionFatalError pass through after logging. Every other exception is logged and
        /// wrapped in FunctionFatalError, so callers see a single failure type for unexpected
        /// errors.
        /// </summary>
        private ImmutableArray<AppRemoteVersionEntryInfo> DelegateExecute(AppRemote appRemote, AppVersionId versionId, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(versionId, nameof(versionId));

            try
            {
                return Execute(appRemote, versionId, cancellationToken);
            }
            catch (AppRemoteVersionNotFound exception)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                // An exception thrown by the handler leaves this method unwrapped, because the
                // catch clauses below do not cover code running inside this catch block.
                object result = onAppRemoteVersionNotFound(exception);

                if (result == null)
                {
                    return default(ImmutableArray<AppRemoteVersionEntryInfo>);
                }

                return (ImmutableArray<AppRemoteVersionEntryInfo>) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemoteVersionEntriesInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrown as is so that an error another function already wrapped is not wrapped
                // twice.
                LogError("GetAppRemoteVersionEntriesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemoteVersionEntriesInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteVersionEntriesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The container hands out the bound DelegateExecute method rather than the object, and the
        /// dependencies are resolved from the same container when the delegate is built.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<GetAppRemoteVersionEntriesInfoDelegate>(context =>
                new GetAppRemoteVersionEntriesInfo(
                    context.Resolve<IApiConnection>(),
                    context.Resolve<ParseAppRemoteHashDelegate>(),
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
