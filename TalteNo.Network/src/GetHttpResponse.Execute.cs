/*
 * Reads a whole streamed HTTP response body into memory in 4MB chunks and returns it, with the
 * status code and character set, as an HttpResponse. The using block disposes the streamed
 * response once reading finishes or fails.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System.Collections.Generic;
using System.Threading;
using TalteNo.Core.IO;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Network
{
	public partial class GetHttpResponse
	{
        public GetHttpStreamedResponseDelegate GetHttpStreamedResponse { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

		private HttpResponse Execute(HttpRequestInfo requestInfo, Timeout? timeout) {
			using (var httpStreamedResponse = GetHttpStreamedResponse(requestInfo, timeout, null))
			{
				Assert.IsNotNullFromDelegate(httpStreamedResponse);

				var content = new List<byte>();
				var buffer = Buffer<byte>.CreateOfLength(new BufferLength(4 * 1024 * 1024));
				StreamReadResult readResult;
				do
				{
					readResult = httpStreamedResponse.BodyStream.Read(buffer, CancellationToken.None, null);

					// Copies the first readResult.Length bytes of the array on each pass. Any
					// bytes past that count are left over from an earlier read.
					for (int i = 0; i < (int)readResult.Length; ++i)
					{
						content.Add(buffer.Array[i]);
					}
				} while (readResult.IsNotEndOfStream);

				return new HttpResponse(httpStreamedResponse.StatusCode, httpStreamedResponse.CharacterSet, content.AsImmutable());
			}
		}
	}
}
