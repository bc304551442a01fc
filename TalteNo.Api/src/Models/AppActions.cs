using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The actions of an app.
    /// </summary>
    public struct AppActions
    {
        [JsonProperty("actions")]
        public ImmutableArray<AppAction> Actions;
    }
}
