/*
 * Declares a delegate that rebuilds Pack1 unpack info for many files from their filtered forms,
 * the filtered chunks ranges and a chunk size.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<AppRemotePack1FileUnpackInfo> GetFilteredNewAppRemotePack1FilesUnpackInfoDelegate(
        ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo,
        ImmutableArray<FilteredAppRemotePackageChunksRange> filteredChunksRanges,
        BytesCount chunkSize);
}
