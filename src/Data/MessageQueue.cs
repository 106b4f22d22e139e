using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>
/// A user message waiting to be sent to a chat (table "messagequeues", see MessageQueueMapping; queued messages are "userInput").
/// </summary>
public class MessageQueue : TypedContentRecord
{
    public virtual int Id { get; set; }

    public virtual int ChatId { get; set; }

    public virtual string Role { get; set; } = string.Empty;

    public virtual string? ToolCalls { get; set; }

    public virtual string? Raw { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null until the message has been processed.
    /// </summary>
    public virtual DateTime? ProcessedAt { get; set; }

    /// <summary>
    /// Sort key among a chat's queued messages.
    /// </summary>
    public virtual int ProcessingOrder { get; set; }

    /// <summary>Model to send the message with; empty for the chat's default.</summary>
    public virtual string? Model { get; set; }

    public virtual string? ErrorMessage { get; set; }

    public virtual bool IsPaused { get; set; }

    /// <summary>
    /// Ignored in JSON, so a serialized entry carries ChatId rather than the whole chat.
    /// </summary>
    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
