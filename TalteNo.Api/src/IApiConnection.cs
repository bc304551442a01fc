using System.Threading;
using TalteNo.Api.Models;
using TalteNo.Core.CSharp;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api
{
    /// <summary>
    /// Calls of the main API server. Each throws ApiServerConnectionException when no server could
    /// be reached, ApiResponseException for a status code outside 2xx, and
    /// OperationCanceledException when cancelled before a request. Null query values are left out.
    /// </summary>
    public interface IApiConnection
    {
        App GetApplicationInfo(string appSecret, Timeout timeout, CancellationToken cancellationToken);

        AppActions GetAppActions(string appSecret, Timeout timeout, CancellationToken cancellationToken);

        AppVersion GetAppVersion(string appSecret, int versionId, string keySecret, Timeout timeout,
            CancellationToken cancellationToken);

        AppContentSummary GetAppVersionContentSummary(string appSecret, int versionId, Timeout timeout,
            CancellationToken cancellationToken);

        ImmutableArray<ResourceUrl> GetAppVersionContentUrls(string appSecret, int versionId, string countryCode,
            string keySecret, string password, Timeout timeout, CancellationToken cancellationToken);

        /// <summary>
        /// The diff from version versionId - 1 to versionId.
        /// </summary>
        AppDiffSummary GetAppVersionDiffSummary(string appSecret, int versionId, Timeout timeout,
            CancellationToken cancellationToken);

        ImmutableArray<ResourceUrl> GetAppVersionDiffUrls(string appSecret, int versionId, string countryCode,
            string keySecret, string password, Timeout timeout, CancellationToken cancellationToken);

        /// <summary>
        /// The diff of an outgoing patch link (see AppVersion.PatchLinks) that ends at versionId.
        /// </summary>
        AppDiffSummary GetAppVersionPatchLinkDiffSummary(string appSecret, int versionId, int patchLinkId,
            Timeout timeout, CancellationToken cancellationToken);

        ImmutableArray<ResourceUrl> GetAppVersionPatchLinkDiffUrls(string appSecret, int versionId, int patchLinkId,
            string countryCode, string keySecret, string password, Timeout timeout,
            CancellationToken cancellationToken);

        /// <summary>
        /// Trades a licence key secret for an auth token.
        /// </summary>
        AppAuthentication AuthenticateAppWithKey(string appSecret, string keySecret, Timeout timeout,
            CancellationToken cancellationToken);
    }
}
