using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>
/// One message of a chat (table "chatmessages", see ChatMessageMapping); its content is kept as in <see cref="TypedContentRecord"/>.
/// </summary>
public class ChatMessage : TypedContentRecord
{
    public virtual int Id { get; set; }

    public virtual int ChatId { get; set; }

    public virtual string? SessionId { get; set; }

    /// <summary>"user" or "assistant".</summary>
    public virtual string Role { get; set; } = string.Empty;

    public virtual string? ToolCalls { get; set; }

    /// <summary>Raw stream-json line the message came from.</summary>
    public virtual string? Raw { get; set; }

    /// <summary>
    /// Defaults to the time of construction in UTC.
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual double Cost { get; set; }

    /// <summary>
    /// Per-message counts are int; the sums on Chat are long.
    /// </summary>
    public virtual int InputTokens { get; set; }

    public virtual int OutputTokens { get; set; }

    public virtual int CacheWriteTokens { get; set; }

    public virtual int CacheReadTokens { get; set; }

    public virtual int ProcessingTimeMs { get; set; }

    // Not mapped: the subagent of the message, read by ChatService.ReassignCommits.
    public virtual string? AgentId { get; set; }
    public virtual string? AgentName { get; set; }

    /// <summary>
    /// Ignored in JSON: Chat.Messages holds this message, so following Chat back would loop. Only
    /// ChatId is written.
    /// </summary>
    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
