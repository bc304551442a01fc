/*
 * Defines the call shape for fetching an HTTP response whose body stream also reports its buffered
 * bytes.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public delegate IBufferedHttpStreamedResponseDisposable GetBufferedHttpStreamedResponseDelegate(
        HttpRequestInfo requestInfo, Timeout? timeout,
        HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure);
}
