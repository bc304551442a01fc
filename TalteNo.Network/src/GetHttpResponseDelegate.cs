/*
 * Defines the call shape for fetching a whole HTTP response in one call.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public delegate HttpResponse GetHttpResponseDelegate(HttpRequestInfo requestInfo, Timeout? timeout,
        HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure);
}
