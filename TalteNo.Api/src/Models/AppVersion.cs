/*
 * Newtonsoft.Json fills each field from the JSON key named in its attribute when a version
 * description from the main API server is deserialized; a key missing from the JSON leaves its
 * field at default.
 */
using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// One version of an app.
    /// </summary>
    public struct AppVersion
    {
        [JsonProperty("label")]
        public string Label;

        [JsonProperty("changelog")]
        public string Changelog;

        [JsonProperty("mainExecutable")]
        public string MainExecutable;

        [JsonProperty("mainExecutableArgs")]
        public string MainExecutableArgs;

        [JsonProperty("patchLinks")]
        public AppVersionPatchLinks PatchLinks;
    }
}
