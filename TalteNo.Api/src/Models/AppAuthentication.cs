using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The auth token given for a licence key secret.
    /// </summary>
    public struct AppAuthentication
    {
        [JsonProperty("jwt")]
        public string Jwt;
    }
}
