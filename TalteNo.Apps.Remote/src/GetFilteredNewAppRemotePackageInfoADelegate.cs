/*
 * Declares a delegate that derives new package info from existing package info and new files info.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;

    public delegate AppRemotePackageInfo GetFilteredNewAppRemotePackageInfoADelegate(
        AppRemotePackageInfo info,
        ImmutableArray<AppRemotePackageFileInfo> newFilesInfo);
}
