/*
 * Declares building Pack1 unpack info from meta text and an unpack password.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePack1UnpackInfo GetAppRemotePack1UnpackInfoADelegate(Text metaText, AppRemotePack1UnpackPassword password);
}
