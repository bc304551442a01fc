/*
 * Defines the call shape for fetching an HTTP response whose body arrives as a disposable stream.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public delegate IHttpStreamedResponseDisposable GetHttpStreamedResponseDelegate(HttpRequestInfo requestInfo,
        Timeout? timeout, HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure);
}
