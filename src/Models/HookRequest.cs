/*
 * Deserialization target for a hook's JSON payload, mapped with Newtonsoft.Json from snake_case
 * field names. It holds session and transcript identifiers, the working directory and the event
 * name. It also holds event-dependent data such as the tool name, input and response, the prompt
 * and the stop or compaction details. Fields missing from the payload keep their defaults: empty
 * strings, empty dictionaries, false or null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Code.Models
{
    /// <summary>
    /// Hook request model based on Claude's official hook system.
    /// Reference: https://code.claude.com/docs/en/hooks
    /// </summary>
    public class HookRequest
    {
        [JsonProperty("session_id")]
        public string SessionId { get; set; } = string.Empty;
        
        [JsonProperty("transcript_path")]
        public string TranscriptPath { get; set; } = string.Empty;
        
        [JsonProperty("cwd")]
        public string Cwd { get; set; } = string.Empty;
        
        [JsonProperty("permission_mode")]
        public string? PermissionMode { get; set; }
        
        [JsonProperty("hook_event_name")]
        public string HookEventName { get; set; } = string.Empty;
        
        [JsonProperty("tool_name")]
        public string? ToolName { get; set; }
        
        /// <summary>
        /// Values are typed as object because the tool input is arbitrary JSON. Nested objects and
        /// arrays therefore come through as Newtonsoft token objects, not as dictionaries or lists.
        /// </summary>
        [JsonProperty("tool_input")]
        public Dictionary<string, object> ToolInput { get; set; } = new Dictionary<string, object>();
        
        [JsonProperty("tool_response")]
        public Dictionary<string, object> ToolResponse { get; set; } = new Dictionary<string, object>();
        
        [JsonProperty("prompt")]
        public string? Prompt { get; set; }
        
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Reads as false when the field is absent.
        /// </summary>
        [JsonProperty("stop_hook_active")]
        public bool StopHookActive { get; set; }

        [JsonProperty("trigger")]
        public string? Trigger { get; set; }

        [JsonProperty("custom_instructions")]
        public string? CustomInstructions { get; set; }

        [JsonProperty("source")]
        public string? Source { get; set; }

        [JsonProperty("reason")]
        public string? Reason { get; set; }
    }
}
