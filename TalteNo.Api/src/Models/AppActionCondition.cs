using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// Type names which of the other fields are used: "and" and "or" use Conditions,
    /// "file-not-exist" uses FilePath, the "registry-key-value-..." types use the registry fields.
    /// </summary>
    public struct AppActionCondition
    {
        [JsonProperty("type")]
        public string Type;

        [JsonProperty("conditions")]
        public ImmutableArray<AppActionCondition> Conditions;

        [JsonProperty("filePath")]
        public string FilePath;

        [JsonProperty("registryKeyPath")]
        public string RegistryKeyPath;

        [JsonProperty("registryKeyValueName")]
        public string RegistryKeyValueName;

        [JsonProperty("registryKeyValueData")]
        public string RegistryKeyValueData;
    }
}
