using System.Threading;
using TalteNo.Api.Models.Keys;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api
{
    /// <summary>
    /// Calls of the keys (licence) server, with the same exceptions as IApiConnection; it answers
    /// 404 for an unknown key and 410 for a blocked one.
    /// </summary>
    public interface IKeysApiConnection
    {
        LicenseKey GetKeyInfo(string key, string appSecret, string keySecret, Timeout timeout,
            CancellationToken cancellationToken);
    }
}
