using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api
{
    /// <summary>
    /// Sends the GET requests of one connection: to the main server, then to each cache server in
    /// turn while the ones before could not be reached. Each request carries the client id in the
    /// X-Client-Id header; a 2xx body is read as JSON, any other status throws ApiResponseException.
    /// </summary>
    internal class ApiRequests
    {
        public const string ClientIdHeaderName = "X-Client-Id";

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new ImmutableArrayJsonConverter() }
        };

        private string ClientId { get; }

        private ApiConnectionSettings Settings { get; }

        private GetHttpTextResponseDelegate GetHttpTextResponse { get; }

        private LogDelegate Log { get; }

        public ApiRequests(string clientId, ApiConnectionSettings settings,
            GetHttpTextResponseDelegate getHttpTextResponse, LogDelegate log)
        {
            Assert.IsNotNull(clientId);
            Assert.IsNotNull(getHttpTextResponse);
            Assert.IsNotNull(log);

            ClientId = clientId;
            Settings = settings;
            GetHttpTextResponse = getHttpTextResponse;
            Log = log;
        }

        /// <summary>
        /// path starts with '/'; its values must be escaped already. Query values that are null
        /// are left out, the others are escaped here.
        /// </summary>
        public T Get<T>(string path, IEnumerable<KeyValuePair<string, string>> query, Timeout timeout,
            CancellationToken cancellationToken)
        {
            var headers = new[] {new HttpRequestHeader(new Text(ClientIdHeaderName), new Text(ClientId))}.AsImmutable();
            var queryText = string.Join("&", query
                .Where(x => x.Value != null)
                .Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)));

            ConnectionFailure lastConnectionFailure = null;

            foreach (var server in new[] {Settings.MainServer}.Concat(Settings.CacheServers))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var uri = new Uri((server.UseHttps ? "https" : "http") + "://" + server.Host + ":" + server.Port +
                                  server.BasePath.TrimEnd('/') + path +
                                  (queryText.Length > 0 ? "?" + queryText : string.Empty));

                HttpTextResponse response;
                try
                {
                    response = GetHttpTextResponse(
                        new HttpRequestInfo(new HttpAddress(uri), HttpRequestMethod.Get, null, null, headers),
                        timeout, null);
                }
                catch (ConnectionFailure exception)
                {
                    Log(new LogMessage("Cannot connect to API server " + server + ".", LogMessageType.Warning,
                        exception));
                    lastConnectionFailure = exception;
                    continue;
                }

                if ((int) response.StatusCode < 200 || (int) response.StatusCode > 299)
                {
                    throw new ApiResponseException((int) response.StatusCode);
                }

                return JsonConvert.DeserializeObject<T>(response.Body, JsonSettings);
            }

            throw new ApiServerConnectionException(lastConnectionFailure);
        }
    }
}
