/*
 * Declares a delegate that takes filtered chunks ranges and returns a merged array of them.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<FilteredAppRemotePackageChunksRange> GetMergedFilteredAppRemotePackageChunksRangeDelegate(
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges);
}
