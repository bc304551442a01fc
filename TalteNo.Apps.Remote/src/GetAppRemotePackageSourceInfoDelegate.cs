/*
 * Declares building source info for a byte range at one HTTP address, with an optional part size.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    public delegate AppRemotePackageSourceInfo GetAppRemotePackageSourceInfoDelegate(HttpAddress address, BytesCount? partSize, BytesCount offset, BytesCount size, Text? authHeaderValue);
}
