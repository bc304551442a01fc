/*
 * Declares a delegate that turns filtered chunks ranges into byte ranges, using the given chunk
 * size.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<BytesRange> GetFilteredAppRemotePackageBytesRangesDelegate(
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
        BytesCount chunkSize);
}
