using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// Type is "post-install" or "pre-uninstall".
    /// </summary>
    public struct AppActionTrigger
    {
        [JsonProperty("type")]
        public string Type;
    }
}
