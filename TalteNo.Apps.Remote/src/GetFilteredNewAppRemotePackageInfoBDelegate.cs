/*
 * Declares a delegate that derives new package info from existing package info, data file paths
 * and patch file paths.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageInfo GetFilteredNewAppRemotePackageInfoBDelegate(
        AppRemotePackageInfo info,
        ImmutableArray<AppPath> dataFiles,
        ImmutableArray<AppPath> patchFiles);
}
