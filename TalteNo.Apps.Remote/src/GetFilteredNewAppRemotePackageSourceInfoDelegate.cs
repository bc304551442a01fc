/*
 * Declares a delegate that derives one new source info entry from a source info entry and filtered
 * byte ranges.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageSourceInfo GetFilteredNewAppRemotePackageSourceInfoDelegate(
        AppRemotePackageSourceInfo sourceInfo, ImmutableArray<BytesRange> filteredBytesRanges);
}
