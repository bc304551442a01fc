/*
 * Declares a delegate that derives filtered Pack1 unpack info for many files. It uses their unpack
 * info, the new files info and a chunk size.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate ImmutableArray<FilteredAppRemotePack1FileUnpackInfo> GetFilteredAppRemotePack1FilesUnpackInfoDelegate(
        ImmutableArray<AppRemotePack1FileUnpackInfo> filesUnpackInfo,
        ImmutableArray<AppRemotePackageFileInfo> newFilesInfo,
        BytesCount chunkSize);
}
