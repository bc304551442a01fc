/*
 * Declares a delegate that derives filtered chunks ranges from filtered Pack1 file unpack info.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<FilteredAppRemotePackageChunksRange> GetFilteredAppRemotePackageChunksRangesDelegate(
        ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> filteredFilesUnpackInfo);
}
