/*
 * JSON shapes for deploy state sent to clients: DeployDto describes one deploy,
 * DeployStatusUpdateDto pairs one deploy with an event-type string, and DeployListDto wraps a list
 * with counts plus a parsing-error slot. Each property carries an explicit camelCase JSON name, so
 * the wire format is fixed by the attributes, not the C# names.
 */
using System.Text.Json.Serialization;

namespace Code.DTOs;

/// <summary>
/// DTO for deploy information exchange with clients
/// </summary>
public class DeployDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("os")]
    public string Os { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("output")]
    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// IsRunning is a separate flag with no link to Status here, so the code that fills the DTO
    /// keeps them in step.
    /// </summary>
    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("lastTrigger")]
    public DateTime LastTrigger { get; set; }

    /// <summary>
    /// Nullable times and Duration let a deploy that has not started or finished send JSON null
    /// instead of a fake value.
    /// </summary>
    [JsonPropertyName("startTime")]
    public DateTime? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public DateTime? EndTime { get; set; }

    [JsonPropertyName("duration")]
    public long? Duration { get; set; }

    [JsonPropertyName("startSound")]
    public string StartSound { get; set; } = string.Empty;

    [JsonPropertyName("endSound")]
    public string EndSound { get; set; } = string.Empty;

    /// <summary>
    /// Volume defaults to 1.0; the sound name strings default to empty.
    /// </summary>
    [JsonPropertyName("soundVolume")]
    public double SoundVolume { get; set; } = 1.0;
}

/// <summary>
/// DTO for a single deploy status change sent to clients
/// </summary>
public class DeployStatusUpdateDto
{
    /// <summary>
    /// Initialized to a fresh DeployDto, so Deploy is never null even when the sender forgets to
    /// set it.
    /// </summary>
    [JsonPropertyName("deploy")]
    public DeployDto Deploy { get; set; } = new();

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;
}

/// <summary>
/// DTO for list of deploys
/// </summary>
public class DeployListDto
{
    [JsonPropertyName("deploys")]
    public List<DeployDto> Deploys { get; set; } = new();

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("runningCount")]
    public int RunningCount { get; set; }

    /// <summary>
    /// ParsingError defaults to empty rather than null, and ParsingErrorTime stays null until a
    /// time is assigned.
    /// </summary>
    [JsonPropertyName("parsingError")]
    public string ParsingError { get; set; } = string.Empty;

    [JsonPropertyName("parsingErrorTime")]
    public DateTime? ParsingErrorTime { get; set; }
}
