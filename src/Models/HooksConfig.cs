/*
 * Hook rule configuration for two events. Each event is a dictionary from a string key to a list
 * of rule definitions. A rule defaults to type "deny" and carries an optional command, pattern and
 * message. A flag marks whether the pattern is a regular expression.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Code.Models
{
    public class HooksConfig
    {
        [JsonProperty("preToolUse")]
        public Dictionary<string, List<HookDefinition>> PreToolUse { get; set; } = new Dictionary<string, List<HookDefinition>>();
        
        [JsonProperty("userPromptSubmit")]
        public Dictionary<string, List<HookDefinition>> UserPromptSubmit { get; set; } = new Dictionary<string, List<HookDefinition>>();
    }

    public class HookDefinition
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "deny";
        
        [JsonProperty("command")]
        public string? Command { get; set; }
        
        [JsonProperty("pattern")]
        public string? Pattern { get; set; }
        
        [JsonProperty("message")]
        public string? Message { get; set; }
        
        [JsonProperty("regex")]
        public bool Regex { get; set; }
    }
}
