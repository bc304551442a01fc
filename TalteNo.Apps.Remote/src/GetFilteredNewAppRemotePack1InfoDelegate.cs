/*
 * Declares a delegate that builds package info from Pack1 unpack info, source info entries and a
 * byte size. It also takes nullable chunks info and the new files info.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageInfo GetFilteredNewAppRemotePack1InfoDelegate(
        AppRemotePack1UnpackInfo unpackInfo,
        ImmutableArray<AppRemotePackageSourceInfo> sourcesInfo,
        AppRemotePackageChunksInfo? chunksInfo,
        BytesCount size,
        ImmutableArray<AppRemotePackageFileInfo> newFilesInfo);
}
