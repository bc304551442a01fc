using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// Width (X) and height (Y) of the patcher banner image.
    /// </summary>
    public struct AppPatcherBannerImageDimensions
    {
        [JsonProperty("x")]
        public int X;

        [JsonProperty("y")]
        public int Y;
    }
}
