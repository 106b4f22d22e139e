using System.Collections.Generic;
using Newtonsoft.Json;

namespace Code.Models
{
    /// <summary>
    /// Hook response model based on Claude's official hook system.
    /// Reference: https://code.claude.com/docs/en/hooks
    /// </summary>
    public class HookResponse
    {
        /// <summary>
        /// Wire names here are camelCase, while HookRequest reads snake_case fields.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("message")]
        public string? Message { get; set; }
        
        /// <summary>
        /// Serialized as whatever runtime type is assigned.
        /// </summary>
        [JsonProperty("data")]
        public object? Data { get; set; }
        
        /// <summary>
        /// Structured output from hook execution following Claude's hook protocol.
        /// </summary>
        [JsonProperty("hookOutput")]
        public HookOutput? HookOutput { get; set; }
    }

    /// <summary>
    /// Represents the universal JSON output from a Claude hook execution.
    /// </summary>
    public class HookOutput
    {
        /// <summary>
        /// Defaults to true, so a HookOutput built without setting it serializes continue as true.
        /// </summary>
        [JsonProperty("continue")]
        public bool Continue { get; set; } = true;

        [JsonProperty("stopReason")]
        public string? StopReason { get; set; }

        [JsonProperty("suppressOutput")]
        public bool SuppressOutput { get; set; }

        [JsonProperty("systemMessage")]
        public string? SystemMessage { get; set; }

        /// <summary>
        /// Null unless event-specific fields are set.
        /// </summary>
        [JsonProperty("hookSpecificOutput")]
        public HookSpecificOutput? HookSpecificOutput { get; set; }
    }

    /// <summary>
    /// Represents the hook-specific output pertaining to Claude's events.
    /// </summary>
    public class HookSpecificOutput
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        [JsonProperty("hookEventName")]
        public string HookEventName { get; set; } = string.Empty;

        [JsonProperty("permissionDecision")]
        public string? PermissionDecision { get; set; }

        [JsonProperty("permissionDecisionReason")]
        public string? PermissionDecisionReason { get; set; }

        [JsonProperty("updatedInput")]
        public Dictionary<string, object>? UpdatedInput { get; set; }

        [JsonProperty("additionalContext")]
        public string? AdditionalContext { get; set; }

        [JsonProperty("decision")]
        public string? Decision { get; set; }

        [JsonProperty("reason")]
        public string? Reason { get; set; }
    }
}
