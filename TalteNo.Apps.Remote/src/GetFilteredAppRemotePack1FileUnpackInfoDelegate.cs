/*
 * Declares a delegate that derives filtered Pack1 unpack info from one file's unpack info and a
 * chunk size.
 */
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public delegate FilteredAppRemotePack1FileUnpackInfo GetFilteredAppRemotePack1FileUnpackInfoDelegate(
        AppRemotePack1FileUnpackInfo fileUnpackInfo,
        BytesCount chunkSize);
}
