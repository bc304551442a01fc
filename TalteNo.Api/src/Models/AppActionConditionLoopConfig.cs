using Newtonsoft.Json;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// The dialog shown while an action waits for its condition.
    /// </summary>
    public struct AppActionConditionLoopConfig
    {
        [JsonProperty("retryDialogTitle")]
        public string RetryDialogTitle;

        [JsonProperty("retryDialogMessage")]
        public string RetryDialogMessage;
    }
}
