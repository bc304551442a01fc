using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// An app as the main API server describes it.
    /// </summary>
    public struct App
    {
        [JsonProperty("displayName")]
        public string DisplayName;

        /// <summary>
        /// 0 when no version has a diff.
        /// </summary>
        [JsonProperty("lowestVersionWithDiff")]
        public int LowestVersionWithDiff;

        [JsonProperty("useKeys")]
        public bool UseKeys;

        [JsonProperty("useToken")]
        public bool UseToken;

        [JsonProperty("usePassword")]
        public bool UsePassword;

        [JsonProperty("patcherBannerImage")]
        public string PatcherBannerImage;

        [JsonProperty("patcherBannerImageDimensions")]
        public AppPatcherBannerImageDimensions PatcherBannerImageDimensions;

        [JsonProperty("patcherDownloadSpeedUnit")]
        public string PatcherDownloadSpeedUnit;

        [JsonProperty("patcherWhitelabel")]
        public bool PatcherWhitelabel;
    }
}
