using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// A file, or a dir when Path ends with "/"; Hash is the hex of its xxHash32.
    /// </summary>
    public struct AppContentSummaryFile
    {
        [JsonProperty("path")]
        public string Path;

        [JsonProperty("hash")]
        public string Hash;

        [JsonProperty("size")]
        public long Size;
    }
}
