/*
 * Builds the server-relative path and query for each call of the main API and hands them to one
 * ApiRequests. ApiRequests sends a GET to the main server, then to the cache servers, and reads a
 * 2xx JSON body as the requested model type. Paths nest: a version path sits under the app path
 * and a patch-link path under that, with the app secret escaped once at the root. Query pairs with
 * a null value are dropped by ApiRequests, so optional country, key or password values may be
 * null. The class holds no state of its own besides that request sender.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;
using TalteNo.Network;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api
{
    /// <summary>
    /// Connection to the main API server (and its cache servers); the paths are listed in the
    /// README.
    /// </summary>
    public class ApiConnection : IApiConnection
    {
        /// <summary>
        /// Built once in the constructor from the client id, servers, HTTP delegate and logger;
        /// every call goes through it.
        /// </summary>
        private ApiRequests Requests { get; }

        public ApiConnection(string clientId, ApiConnectionSettings settings,
            GetHttpTextResponseDelegate getHttpTextResponse, LogDelegate log)
        {
            Requests = new ApiRequests(clientId, settings, getHttpTextResponse, log);
        }

        private static string AppPath(string appSecret)
        {
            // The secret is escaped as one path segment, so "a b/c" becomes "/apps/a%20b%2Fc" and
            // cannot add segments.
            return "/apps/" + Uri.EscapeDataString(appSecret);
        }

        private static string VersionPath(string appSecret, int versionId)
        {
            // For secret "s" and version 7 this gives "/apps/s/versions/7"; the int needs no
            // escaping.
            return AppPath(appSecret) + "/versions/" + versionId;
        }

        private static string PatchLinkPath(string appSecret, int versionId, int patchLinkId)
        {
            // For secret "s", version 7 and patch link 3 this gives
            // "/apps/s/versions/7/patch_links/3".
            return VersionPath(appSecret, versionId) + "/patch_links/" + patchLinkId;
        }

        /// <summary>
        /// Shared by the three URL-list calls. A null countryCode, keySecret or password leaves
        /// that pair out of the query; ApiRequests escapes the other values.
        /// </summary>
        private static KeyValuePair<string, string>[] UrlsQuery(string countryCode, string keySecret,
            string password)
        {
            return new[]
            {
                new KeyValuePair<string, string>("country", countryCode),
                new KeyValuePair<string, string>("key_secret", keySecret),
                new KeyValuePair<string, string>("password", password)
            };
        }

        /// <summary>
        /// One empty array is reused by the calls that take no query, so their URLs have no "?".
        /// </summary>
        private static readonly KeyValuePair<string, string>[] NoQuery = new KeyValuePair<string, string>[0];

        public App GetApplicationInfo(string appSecret, Timeout timeout, CancellationToken cancellationToken)
        {
            return Requests.Get<App>(AppPath(appSecret), NoQuery, timeout, cancellationToken);
        }

        public AppActions GetAppActions(string appSecret, Timeout timeout, CancellationToken cancellationToken)
        {
            return Requests.Get<AppActions>(AppPath(appSecret) + "/actions", NoQuery, timeout, cancellationToken);
        }

        public AppVersion GetAppVersion(string appSecret, int versionId, string keySecret, Timeout timeout,
            CancellationToken cancellationToken)
        {
            // Only key_secret is sent; when it is null the request has no query at all.
            return Requests.Get<AppVersion>(VersionPath(appSecret, versionId),
                new[] {new KeyValuePair<string, string>("key_secret", keySecret)}, timeout, cancellationToken);
        }

        public AppContentSummary GetAppVersionContentSummary(string appSecret, int versionId, Timeout timeout,
            CancellationToken cancellationToken)
        {
            return Requests.Get<AppContentSummary>(VersionPath(appSecret, versionId) + "/content_summary",
                NoQuery, timeout, cancellationToken);
        }

        public ImmutableArray<ResourceUrl> GetAppVersionContentUrls(string appSecret, int versionId,
            string countryCode, string keySecret, string password, Timeout timeout,
            CancellationToken cancellationToken)
        {
            // The URL list arrives as a JSON array and is read through the converter for
            // ImmutableArray.
            return Requests.Get<ImmutableArray<ResourceUrl>>(VersionPath(appSecret, versionId) + "/content_urls",
                UrlsQuery(countryCode, keySecret, password), timeout, cancellationToken);
        }

        public AppDiffSummary GetAppVersionDiffSummary(string appSecret, int versionId, Timeout timeout,
            CancellationToken cancellationToken)
        {
            return Requests.Get<AppDiffSummary>(VersionPath(appSecret, versionId) + "/diff_summary",
                NoQuery, timeout, cancellationToken);
        }

        public ImmutableArray<ResourceUrl> GetAppVersionDiffUrls(string appSecret, int versionId,
            string countryCode, string keySecret, string password, Timeout timeout,
            CancellationToken cancellationToken)
        {
            return Requests.Get<ImmutableArray<ResourceUrl>>(VersionPath(appSecret, versionId) + "/diff_urls",
                UrlsQuery(countryCode, keySecret, password), timeout, cancellationToken);
        }

        public AppDiffSummary GetAppVersionPatchLinkDiffSummary(string appSecret, int versionId, int patchLinkId,
            Timeout timeout, CancellationToken cancellationToken)
        {
            // Uses the same "/diff_summary" suffix as the version diff, but under the patch-link
            // path.
            return Requests.Get<AppDiffSummary>(PatchLinkPath(appSecret, versionId, patchLinkId) + "/diff_summary",
                NoQuery, timeout, cancellationToken);
        }

        public ImmutableArray<ResourceUrl> GetAppVersionPatchLinkDiffUrls(string appSecret, int versionId,
            int patchLinkId, string countryCode, string keySecret, string password, Timeout timeout,
            CancellationToken cancellationToken)
        {
            return Requests.Get<ImmutableArray<ResourceUrl>>(
                PatchLinkPath(appSecret, versionId, patchLinkId) + "/diff_urls",
                UrlsQuery(countryCode, keySecret, password), timeout, cancellationToken);
        }

        public AppAuthentication AuthenticateAppWithKey(string appSecret, string keySecret, Timeout timeout,
            CancellationToken cancellationToken)
        {
            // The key secret goes in the query string, not in the path.
            return Requests.Get<AppAuthentication>(AppPath(appSecret) + "/auth",
                new[] {new KeyValuePair<string, string>("key_secret", keySecret)}, timeout, cancellationToken);
        }
    }
}
