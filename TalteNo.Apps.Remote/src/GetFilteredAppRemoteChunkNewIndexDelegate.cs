/*
 * Declares a delegate that maps a chunk index through filtered chunks ranges to a new index. The
 * result is nullable.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate long? GetFilteredAppRemoteChunkNewIndexDelegate(
        long chunkIndex,
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges);
}
