using Newtonsoft.Json;
using TalteNo.Core.CSharp;

namespace TalteNo.Api.Models
{
    /// <summary>
    /// One action: when it runs (triggers), on which condition, and its steps.
    /// </summary>
    public struct AppAction
    {
        [JsonProperty("ident")]
        public string Ident;

        [JsonProperty("triggers")]
        public ImmutableArray<AppActionTrigger> Triggers;

        [JsonProperty("conditionLoopConfig")]
        public AppActionConditionLoopConfig? ConditionLoopConfig;

        [JsonProperty("condition")]
        public AppActionCondition Condition;

        [JsonProperty("steps")]
        public ImmutableArray<AppActionStep> Steps;
    }
}
