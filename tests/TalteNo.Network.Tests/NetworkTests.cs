/*
 * Integration tests that resolve HTTP delegates from an Autofac container and run them against a
 * local server or a bare TCP listener. Each test builds a GET request with Get, calls a resolved
 * delegate with a timeout made by Seconds, and checks the status, the body, the request headers or
 * the exception raised. xUnit creates a new instance for each test, so the constructor builds a
 * fresh container every time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Xunit;
using Assert = Xunit.Assert;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Network.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Ten bytes with values 0 to 9; the range test slices this array, so 9 is the last index
        /// when a range has no end.
        /// </summary>
        private static readonly byte[] Resource = Enumerable.Range(0, 10).Select(x => (byte) x).ToArray();

        private readonly IContainer _container;

        public NetworkTests()
        {
            var builder = new ContainerBuilder();
            // The core module, built for PlatformType.Linux64, is passed into the network module;
            // every delegate resolved below comes from this container.
            builder.RegisterModule(new TalteNo.Network.Properties.AssemblyModule(
                new TalteNo.Core.Properties.AssemblyModule(PlatformType.Linux64)));
            _container = builder.Build();
        }

        private static HttpRequestInfo Get(string url, HttpRequestBytesRange? range = null)
        {
            return new HttpRequestInfo(new HttpAddress(new Uri(url)), HttpRequestMethod.Get, null, range,
                ImmutableArray<HttpRequestHeader>.Empty);
        }

        private static Timeout Seconds(double seconds) => new Timeout(TimeSpan.FromSeconds(seconds));

        [Theory]
        [InlineData(2L, 5L, "bytes=2-5")]
        [InlineData(7L, null, "bytes=7-")]
        public void BufferedStreamedResponseReadsTheRequestedRange(long start, long? end, string expectedHeader)
        {
            string rangeHeader = null;
            using (var server = new Loopback(context =>
                   {
                       rangeHeader = context.Request.Headers["Range"];
                       // An open range such as "bytes=7-" is served up to the last index: a null
                       // end becomes 9, so a start of 7 writes 3 bytes (7, 8, 9).
                       int last = (int) (end ?? Resource.Length - 1);
                       context.Response.StatusCode = 206;
                       context.Response.OutputStream.Write(Resource, (int) start, last - (int) start + 1);
                   }))
            using (var response = _container.Resolve<GetBufferedHttpStreamedResponseDelegate>()(
                       Get(server.Url, new HttpRequestBytesRange(start, end)), Seconds(10), null))
            {
                var buffer = Buffer<byte>.CreateOfLength(new BufferLength(64));
                var read = new System.Collections.Generic.List<byte>();
                StreamReadResult result;
                // Reads in 64-byte chunks until the end of the stream, and copies only
                // result.Length bytes from each chunk, because bytes past that length may be left
                // over from an earlier read.
                while ((result = response.BodyStream.Read(buffer, CancellationToken.None, null)).IsNotEndOfStream)
                {
                    read.AddRange(buffer.Array.Take((int) result.Length));
                }

                Assert.Equal(expectedHeader, rangeHeader);
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                // Example: start 2 and end 5 expect bytes 2, 3, 4, 5; start 7 with no end uses 9
                // and expects 7, 8, 9.
                Assert.Equal(Resource.Skip((int) start).Take((int) ((end ?? 9) - start + 1)), read);

                // Disposed inside the using block so the next line can check that the body stream
                // throws afterwards; the using statement then calls Dispose a second time.
                response.Dispose();
                Assert.Throws<UsageOfDisposedObject>(() => response.BodyStream.GetBufferedBytes());
            }
        }

        [Theory]
        [InlineData("text/plain; charset=utf-16", "utf-16", "zażółć")]
        [InlineData("text/plain", "ISO-8859-1", "café")]
        public void TextResponseIsDecodedWithItsCharacterSet(string contentType, string encoding, string text)
        {
            using (var server = new Loopback(context =>
                   {
                       // The server encodes the text with the given encoding; in the second case
                       // the Content-Type has no charset, so the test passes only if the body is
                       // decoded as ISO-8859-1.
                       var body = Encoding.GetEncoding(encoding).GetBytes(text);
                       context.Response.StatusCode = 404;
                       context.Response.ContentType = contentType;
                       context.Response.OutputStream.Write(body, 0, body.Length);
                   }))
            {
                var response = _container.Resolve<GetHttpTextResponseDelegate>()(Get(server.Url), Seconds(10), null);

                // A status outside 2xx is a response, not a failure.
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Equal(text, response.Body.Value);
            }
        }

        [Fact]
        public void ClosedPortIsConnectionFailureOrTheHandlersResult()
        {
            // A free port that nothing listens on, so the connection attempt gets no server.
            var request = Get("http://127.0.0.1:" + Loopback.FreePort() + "/");
            var getHttpResponse = _container.Resolve<GetHttpResponseDelegate>();

            Assert.Throws<ConnectionFailure>(() => getHttpResponse(request, Seconds(10), null));

            var handled = new HttpResponse(HttpStatusCode.Accepted, new HttpResponseCharacterSet("x"),
                ImmutableArray<byte>.Empty);
            // When a handler is passed as the third argument, the response it returns replaces the
            // ConnectionFailure; the Accepted status shows that the handler's result came back.
            Assert.Equal(HttpStatusCode.Accepted, getHttpResponse(request, Seconds(10), e => handled).StatusCode);
        }

        [Fact]
        public void ServerThatDoesNotAnswerInTimeIsConnectionFailure()
        {
            // Port 0 makes the OS choose a free port, which is read back from LocalEndpoint below.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            try
            {
                // Connections are accepted by the backlog but never answered.
                var request = Get("http://127.0.0.1:" + ((IPEndPoint) tcp.LocalEndpoint).Port + "/");

                // With a half-second timeout and no reply, the call must end in ConnectionFailure
                // instead of waiting.
                Assert.Throws<ConnectionFailure>(() =>
                    _container.Resolve<GetHttpResponseDelegate>()(request, Seconds(0.5), null));
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion fails.
                tcp.Stop();
            }
        }
    }
}
