using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// Where a package is downloaded from; with PartSize above 0 it is split in files of that
    /// size: Url, then Url + ".1", ".2" and so on. MetaUrl is the pack1 meta document.
    /// </summary>
    public struct ResourceUrl
    {
        [JsonProperty("url")]
        public string Url;

        [JsonProperty("metaUrl")]
        public string MetaUrl;

        [JsonProperty("partSize")]
        public long PartSize;
    }
}
