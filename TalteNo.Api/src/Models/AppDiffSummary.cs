using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The files a diff changes and the package that holds them: added files whole, modified
    /// files as patches (the unchanged ones among them with empty patches).
    /// </summary>
    public struct AppDiffSummary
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

        [JsonProperty("addedFiles")]
        public ImmutableArray<string> AddedFiles;

        [JsonProperty("modifiedFiles")]
        public ImmutableArray<string> ModifiedFiles;

        [JsonProperty("unchangedFiles")]
        public ImmutableArray<string> UnchangedFiles;

        [JsonProperty("chunks")]
        public AppContentSummaryChunks Chunks;
    }
}
