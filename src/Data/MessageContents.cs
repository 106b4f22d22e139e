using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Code.Data;

/// <summary>
/// Base of the typed contents of <see cref="ChatMessage"/> and <see cref="MessageQueue"/>.
/// A content is stored as the JSON of its concrete type (property names as declared, e.g. "Text")
/// in the entity's ContentJson column, with no type discriminator: the entity's MessageType
/// tells which type to read back (see <see cref="Deserialize"/>).
/// </summary>
public class MessageContent
{
    /// <summary>
    /// Options for ContentJson: the generated <see cref="MessageContentContext"/> first, then reflection
    /// for the values held in object slots (e.g. JsonElement or Dictionary&lt;string, string&gt; in
    /// <see cref="ToolUseContent.Input"/>); readable non-ASCII text; tolerant of camelCase JSON on reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(MessageContentContext.Default, new DefaultJsonTypeInfoResolver()),
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Serializes this content as JSON of its concrete type.</summary>
    public string Serialize()
    {
        // GetType() rather than the static type MessageContent, so the derived properties (e.g.
        // Text) are written. Serializing as the base type would write an empty object, because the
        // base declares no properties.
        return JsonSerializer.Serialize(this, GetType(), Options);
    }

    /// <summary>
    /// Reads the content stored in <paramref name="json"/> for a message of type <paramref name="messageType"/>.
    /// Returns null for an empty or unreadable JSON or an unknown message type.
    /// </summary>
    public static MessageContent? Deserialize(string? messageType, string? json)
    {
        // A null, empty or blank column gives null before the type lookup runs.
        if (string.IsNullOrWhiteSpace(json)) return null;

        var type = GetContentType(messageType);
        // An unknown or null message type gives null rather than an exception.
        if (type == null) return null;

        try
        {
            // Every type GetContentType returns derives from MessageContent. The cast only yields
            // null when the JSON is the literal null.
            return JsonSerializer.Deserialize(json, type, Options) as MessageContent;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The content type stored for a message type (case-insensitive), or null if unknown.</summary>
    public static Type? GetContentType(string? messageType)
    {
        // The name is lowercased first, so "toolUse" and "TOOLUSE" match. Several names share a
        // type: "thinking", "result" and "claude" all read back as AssistantMessageContent. A null
        // type reaches the discard arm and gives null.
        return messageType?.ToLowerInvariant() switch
        {
            "userinput" or "user" => typeof(UserInputMessageContent),
            "output" or "assistant" or "result" or "claude" or "thinking" => typeof(AssistantMessageContent),
            "tooluse" or "tool" => typeof(ToolUseContent),
            "toolresult" => typeof(ToolResultContent),
            "usageinfo" or "usage" => typeof(UsageInfoContent),
            "sessioninfo" or "session" => typeof(SessionInfoContent),
            "error" => typeof(ErrorContent),
            "permissionrequest" or "permission" => typeof(PermissionRequestContent),
            _ => null
        };
    }
}

/// <summary>Text the user sent (message type "userInput").</summary>
public class UserInputMessageContent : MessageContent
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>An assistant response (message type "output").</summary>
public class AssistantMessageContent : MessageContent
{
    public string Content { get; set; } = string.Empty;

    public string? Thinking { get; set; }

    /// <summary>Tool uses of the same response (each also gets its own "toolUse" message).</summary>
    public List<ToolUseContent> ToolUses { get; set; } = new();

    /// <summary>Token usage of the response; null when it is counted on another message of the turn.</summary>
    public UsageInfoContent? Usage { get; set; }
}

/// <summary>A tool call made by the assistant (message type "toolUse").</summary>
public class ToolUseContent : MessageContent
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The tool's input; values are JsonElement once read back from JSON.</summary>
    public Dictionary<string, object?> Input { get; set; } = new();

    public string ToolUseId { get; set; } = string.Empty;
}

/// <summary>The result of a tool call (message type "toolResult").</summary>
public class ToolResultContent : MessageContent
{
    public string Content { get; set; } = string.Empty;

    public bool IsError { get; set; }

    public string ToolUseId { get; set; } = string.Empty;

    /// <summary>Name of the tool, taken from the matching tool use.</summary>
    public string ToolName { get; set; } = string.Empty;

    /// <summary>True for results not worth showing (successful Read, Edit, MultiEdit, TodoWrite).</summary>
    public bool Hidden { get; set; }
}

/// <summary>
/// Token usage, read from the "usage" object of Claude's stream-json
/// (snake_case names, e.g. "input_tokens").
/// </summary>
public class UsageInfoContent : MessageContent
{
    /// <summary>
    /// These names apply to ContentJson as well: a stored usage is written as "input_tokens" and
    /// the rest. Case-insensitive reading matches "INPUT_TOKENS" but not "InputTokens", which would
    /// not bind.
    /// </summary>
    [JsonPropertyName("input_tokens")]
    public int? InputTokens { get; set; }

    [JsonPropertyName("output_tokens")]
    public int? OutputTokens { get; set; }

    [JsonPropertyName("cache_creation_input_tokens")]
    public int? CacheWriteTokens { get; set; }

    [JsonPropertyName("cache_read_input_tokens")]
    public int? CacheReadTokens { get; set; }
}

/// <summary>Session start information (message type "sessionInfo").</summary>
public class SessionInfoContent : MessageContent
{
    public string SessionId { get; set; } = string.Empty;

    public List<string> Tools { get; set; } = new();
}

/// <summary>An error shown in the chat (message type "error").</summary>
public class ErrorContent : MessageContent
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>A tool permission request from Claude Code (message type "permissionRequest").</summary>
public class PermissionRequestContent : MessageContent
{
    public string Id { get; set; } = string.Empty;

    public string Tool { get; set; } = string.Empty;

    /// <summary>The tool's input as sent by Claude Code (a JsonElement once read from JSON).</summary>
    public object? Input { get; set; }

    public string? Pattern { get; set; }

    public string? Prompt { get; set; }

    public DateTime Timestamp { get; set; }
}
