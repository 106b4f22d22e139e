using System.Text.Json.Serialization;

namespace Code.Services.Proxy.Models;

/// <summary>
/// One message of an OpenAI-format chat completion request (as DeepSeek takes it).
/// </summary>
public class ChatMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = string.Empty;

    /// <summary>A string, or the JsonElement of a content-block array as the client sent it.</summary>
    [JsonPropertyName("content")]
    public object? Content { get; set; }

    /// <summary>
    /// Optional fields are omitted when null rather than sent as null. Content has no such rule, so
    /// a null content is written as null.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }

    [JsonPropertyName("tool_calls")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ToolCall>? ToolCalls { get; set; }

    [JsonPropertyName("tool_call_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolCallId { get; set; }

    [JsonPropertyName("reasoning_content")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReasoningContent { get; set; }

    /// <summary>
    /// An empty string counts as no reasoning.
    /// </summary>
    public bool HasReasoningContent() => !string.IsNullOrEmpty(ReasoningContent);
}

public class ToolCall
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("function")]
    public FunctionCall? Function { get; set; }
}

public class FunctionCall
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Arguments is a JSON-encoded string, not an object, as in OpenAI's format.
    /// </summary>
    [JsonPropertyName("arguments")]
    public string? Arguments { get; set; }
}
