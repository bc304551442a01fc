/*
 * Declares a delegate that rebuilds one file's Pack1 unpack info from its filtered form, the
 * filtered chunks ranges and a chunk size.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePack1FileUnpackInfo GetFilteredNewAppRemotePack1FileUnpackInfoDelegate(
        FilteredAppRemotePack1FileUnpackInfo filteredFileUnpackInfo,
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
        BytesCount chunkSize);
}
