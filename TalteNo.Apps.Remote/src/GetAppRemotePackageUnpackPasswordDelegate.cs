/*
 * Declares a delegate that returns a Text unpack password for a remote app and version id.
 */
using TalteNo.Core;

namespace TalteNo.Apps.Remote
{
    public delegate Text GetAppRemotePackageUnpackPasswordDelegate(AppRemote appRemote, AppVersionId versionId);
}
