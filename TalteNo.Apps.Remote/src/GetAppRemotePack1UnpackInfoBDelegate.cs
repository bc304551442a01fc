/*
 * Declares building Pack1 unpack info from a list of meta addresses instead of from meta text.
 */
using System.Threading;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// The auth header is optional, and only the two auth-key failures have handlers, both
    /// defaulting to null.
    /// </summary>
    public delegate AppRemotePack1UnpackInfo GetAppRemotePack1UnpackInfoBDelegate(ImmutableArray<HttpAddress> metaUrls, AppRemotePack1UnpackPassword password, Text? authHeaderValue, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey = null, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey = null);
}
