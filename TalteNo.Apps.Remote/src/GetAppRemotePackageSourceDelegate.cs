/*
 * Declares a delegate that takes resource URLs, a byte size and an optional auth header value, and
 * returns an immutable array of package source info entries.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    using TalteNo.Core;
    using TalteNo.Api.Models;

    public delegate ImmutableArray<AppRemotePackageSourceInfo> GetAppRemotePackageSourcesInfoDelegate(
        ImmutableArray<ResourceUrl> resourceUrls, 
        BytesCount size, 
        Text? authHeaderValue);
}
