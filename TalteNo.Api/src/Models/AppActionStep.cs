using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// Type is "execute-file", "download-file" or "remove-registry-key" and names which of the
    /// other fields are used.
    /// </summary>
    public struct AppActionStep
    {
        [JsonProperty("type")]
        public string Type;

        [JsonProperty("filePath")]
        public string FilePath;

        [JsonProperty("fileProcessArgs")]
        public ImmutableArray<string> FileProcessArgs;

        [JsonProperty("fileUrls")]
        public ImmutableArray<string> FileUrls;

        [JsonProperty("registryKeyBaseName")]
        public string RegistryKeyBaseName;

        [JsonProperty("registryKeyPathElements")]
        public ImmutableArray<string> RegistryKeyPathElements;
    }
}
