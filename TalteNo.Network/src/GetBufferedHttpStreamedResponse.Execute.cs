using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public partial class GetBufferedHttpStreamedResponse
    {
        /// <summary>
        /// Opens the unbuffered response and wraps its body in the background buffer; the buffered
        /// response then owns the original.
        /// </summary>
        private IBufferedHttpStreamedResponseDisposable Execute(HttpRequestInfo requestInfo, Timeout? timeout)
        {
            var httpStreamedResponse = GetHttpStreamedResponse(requestInfo, timeout, null);

            Assert.IsNotNullFromDelegate(httpStreamedResponse);

            try
            {
                var bodyStream = NewBufferedHttpResponseBodyStream(httpStreamedResponse.BodyStream);
                var bufferedResponse = NewBufferedHttpStreamedResponse(
                        httpStreamedResponse.StatusCode,
                        httpStreamedResponse.CharacterSet,
                        bodyStream);
                // Attaching hands disposal of the body stream and of the underlying response to the
                // buffered one, so disposing the result stops the filler thread, frees its ring and
                // closes the connection.
                bufferedResponse.AttachDisposable(bodyStream);
                bufferedResponse.AttachDisposable(httpStreamedResponse);
                return bufferedResponse;
            }
            catch
            {
                httpStreamedResponse.Dispose();
                throw;
            }
        }
    }
}
