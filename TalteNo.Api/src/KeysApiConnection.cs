/*
 * Sends the single licence-key lookup to the keys server through one ApiRequests. ApiRequests
 * tries the main server and then the cache servers, and reads a 2xx JSON body as a LicenseKey.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TalteNo.Api.Models.Keys;
using TalteNo.Core.CSharp;
using TalteNo.Network;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api
{
    /// <summary>
    /// Connection to the keys (licence) server; the paths are listed in the README.
    /// </summary>
    public class KeysApiConnection : IKeysApiConnection
    {
        private ApiRequests Requests { get; }

        public KeysApiConnection(string clientId, ApiConnectionSettings settings,
            GetHttpTextResponseDelegate getHttpTextResponse, LogDelegate log)
        {
            Requests = new ApiRequests(clientId, settings, getHttpTextResponse, log);
        }

        public LicenseKey GetKeyInfo(string key, string appSecret, string keySecret, Timeout timeout,
            CancellationToken cancellationToken)
        {
            // The key is escaped into one path segment, so "k/1" becomes "/keys/k%2F1". app_secret
            // and key_secret go in the query and are left out when null.
            return Requests.Get<LicenseKey>("/keys/" + Uri.EscapeDataString(key), new[]
            {
                new KeyValuePair<string, string>("app_secret", appSecret),
                new KeyValuePair<string, string>("key_secret", keySecret)
            }, timeout, cancellationToken);
        }
    }
}
