using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The diffs that start at a version and end at a later, not the next, version.
    /// </summary>
    public struct AppVersionPatchLinks
    {
        [JsonProperty("outgoing")]
        public ImmutableArray<AppVersionPatchLink> Outgoing;
    }
}
