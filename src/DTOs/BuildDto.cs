/*
 * JSON shapes for build state sent to clients: BuildDto describes one build, BuildListDto wraps a
 * list of them with counts, and BuildStatusUpdateDto pairs one build with an event-type string.
 * Each property has an explicit camelCase JSON name, so renaming a C# property leaves the wire
 * format unchanged while editing a JsonPropertyName changes what clients receive.
 */
using System.Text.Json.Serialization;

namespace Code.DTOs;

/// <summary>
/// DTO for build information exchange with clients
/// </summary>
public class BuildDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("errors")]
    public string Errors { get; set; } = string.Empty;

    [JsonPropertyName("warnings")]
    public string Warnings { get; set; } = string.Empty;

    [JsonPropertyName("output")]
    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// IsRunning and IsWaitingForDelay are independent flags with no link to Status here, so
    /// whoever fills the DTO must keep the three consistent.
    /// </summary>
    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("isWaitingForDelay")]
    public bool IsWaitingForDelay { get; set; }

    [JsonPropertyName("lastTrigger")]
    public DateTime LastTrigger { get; set; }

    /// <summary>
    /// StartTime, EndTime and Duration are nullable, so a build that has not started or finished
    /// can leave them out and they serialize as JSON null.
    /// </summary>
    [JsonPropertyName("startTime")]
    public DateTime? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public DateTime? EndTime { get; set; }

    [JsonPropertyName("duration")]
    public long? Duration { get; set; }

    [JsonPropertyName("errorCount")]
    public int ErrorCount { get; set; }

    [JsonPropertyName("warningCount")]
    public int WarningCount { get; set; }

    /// <summary>
    /// Display and Autofix default to "always" rather than empty, so a DTO built without setting
    /// them still sends "always".
    /// </summary>
    [JsonPropertyName("display")]
    public string Display { get; set; } = "always";

    [JsonPropertyName("autofix")]
    public string Autofix { get; set; } = "always";

    /// <summary>
    /// Sound names default to empty strings rather than null, so clients always receive a string.
    /// </summary>
    [JsonPropertyName("startSound")]
    public string StartSound { get; set; } = string.Empty;

    [JsonPropertyName("endSound")]
    public string EndSound { get; set; } = string.Empty;

    [JsonPropertyName("errorSound")]
    public string ErrorSound { get; set; } = string.Empty;

    [JsonPropertyName("warningSound")]
    public string WarningSound { get; set; } = string.Empty;

    [JsonPropertyName("successSound")]
    public string SuccessSound { get; set; } = string.Empty;

    /// <summary>
    /// Volume defaults to 1.0 when not set.
    /// </summary>
    [JsonPropertyName("soundVolume")]
    public double SoundVolume { get; set; } = 1.0;

    /// <summary>
    /// ID of the chat this build is associated with
    /// </summary>
    [JsonPropertyName("chatId")]
    public string? ChatId { get; set; }
}

/// <summary>
/// DTO for list of builds
/// </summary>
public class BuildListDto
{
    /// <summary>
    /// Starts as an empty list, never null; TotalCount and RunningCount are plain setters and are
    /// not derived from this list.
    /// </summary>
    [JsonPropertyName("builds")]
    public List<BuildDto> Builds { get; set; } = new();

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("runningCount")]
    public int RunningCount { get; set; }
}

/// <summary>
/// DTO for a single build status change sent to clients
/// </summary>
public class BuildStatusUpdateDto
{
    [JsonPropertyName("build")]
    public BuildDto Build { get; set; } = new();

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;
}
