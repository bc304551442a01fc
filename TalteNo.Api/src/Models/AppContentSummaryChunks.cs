using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The hashes of the package chunks of Size bytes each; no hashes when it has no chunks.
    /// </summary>
    public struct AppContentSummaryChunks
    {
        [JsonProperty("size")]
        public long Size;

        [JsonProperty("hashes")]
        public ImmutableArray<string> Hashes;
    }
}
