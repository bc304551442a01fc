/*
 * Declares a delegate that derives new source parts info from existing parts info and a single
 * filtered byte range.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppRemotePackageSourcePartInfo> GetFilteredNewAppRemotePackageSourcePartsInfoForBytesRangeDelegate(
        ImmutableArray<AppRemotePackageSourcePartInfo> partsInfo,
        BytesRange filteredBytesRange);
}
