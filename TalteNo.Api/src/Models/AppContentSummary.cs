using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The files of a version and the package that holds them.
    /// </summary>
    public struct AppContentSummary
    {
        /// <summary>
        /// Size of the package in bytes.
        /// </summary>
        [JsonProperty("size")]
        public long Size;

        /// <summary>
        /// "zip" or "pack1".
        /// </summary>
        [JsonProperty("compressionMethod")]
        public string CompressionMethod;

        [JsonProperty("files")]
        public ImmutableArray<AppContentSummaryFile> Files;

        [JsonProperty("chunks")]
        public AppContentSummaryChunks Chunks;
    }
}
