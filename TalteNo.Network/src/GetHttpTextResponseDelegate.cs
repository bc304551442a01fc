/*
 * Defines the call shape for fetching an HTTP response with its body as text.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public delegate HttpTextResponse GetHttpTextResponseDelegate(HttpRequestInfo requestInfo, Timeout? timeout,
        HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure);
}
