using Newtonsoft.Json;

namespace TalteNo.Api.Models.Keys
{
    /// <summary>
    /// A licence key as the keys server describes it.
    /// </summary>
    public struct LicenseKey
    {
        [JsonProperty("keySecret")]
        public string KeySecret;
    }
}
