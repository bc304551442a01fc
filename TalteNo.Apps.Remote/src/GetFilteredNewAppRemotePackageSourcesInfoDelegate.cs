/*
 * Declares a delegate that derives new source info entries from existing ones and filtered byte
 * ranges.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppRemotePackageSourceInfo> GetFilteredNewAppRemotePackageSourcesInfoDelegate(
        ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo, ImmutableArray<BytesRange> filteredBytesRanges);
}
