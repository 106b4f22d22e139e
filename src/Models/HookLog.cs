/*
 * Defines two records for hook processing. The first is a log entry for each processed hook event,
 * holding its session, event and tool names, success or error, and processing time. The second is
 * aggregate statistics: totals, success and failure counts, the Bash command count, and per-event
 * and per-tool counters.
 */
using System;
using System.Collections.Generic;

namespace Code.Models
{
    public class HookLogEntry
    {
        public long Id { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public string HookEventName { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public string? ToolName { get; set; }
        public string? Details { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public TimeSpan ProcessingTime { get; set; }
    }

    public class HookStats
    {
        public int TotalHooksProcessed { get; set; }
        public int SuccessfulHooks { get; set; }
        public int FailedHooks { get; set; }
        public int BashCommandsProcessed { get; set; }
        public DateTime LastProcessedAt { get; set; }
        /// <summary>
        /// Keyed by event name; the dictionary starts empty and non-null.
        /// </summary>
        public Dictionary<string, int> HookEventCounts { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by tool name; the dictionary starts empty and non-null.
        /// </summary>
        public Dictionary<string, int> ToolUsageCounts { get; set; } = new Dictionary<string, int>();
        public TimeSpan AverageProcessingTime { get; set; }
    }
}
