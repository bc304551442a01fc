/*
 * Declares a delegate that derives new chunks info from filtered chunks ranges. Both the input
 * info and the result are nullable.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageChunksInfo? GetFilteredNewAppRemotePackageChunksInfoDelegate(
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
        AppRemotePackageChunksInfo? info);
}
