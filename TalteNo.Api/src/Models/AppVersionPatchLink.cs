using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// A diff to TargetVersion, asked for with its Id.
    /// </summary>
    public struct AppVersionPatchLink
    {
        [JsonProperty("id")]
        public int Id;

        [JsonProperty("targetVersion")]
        public int TargetVersion;
    }
}
