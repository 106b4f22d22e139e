using System.Text.Json.Serialization;

namespace Code.DTOs;

/// <summary>
/// Tool result data structure for tool output events.
/// </summary>
public class ToolResultDataDto
{
    /// <summary>
    /// Content defaults to empty, so a result with no output still serializes as a string.
    /// </summary>
    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("isError")]
    public bool IsError { get; set; }

    [JsonPropertyName("toolName")]
    public string? ToolName { get; set; }

    /// <summary>
    /// Null when the event carries no tool use id to pair it with.
    /// </summary>
    [JsonPropertyName("toolUseId")]
    public string? ToolUseId { get; set; }
}
