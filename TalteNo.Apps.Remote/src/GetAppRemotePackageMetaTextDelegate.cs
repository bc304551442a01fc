/*
 * Declares fetching package meta text from a list of HTTP addresses with an optional auth header;
 * both auth-key handlers must be passed.
 */
using System.Threading;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    public delegate Text GetAppRemotePackageMetaTextDelegate(ImmutableArray<HttpAddress> urls, Text? authHeaderValue, CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey);
}
