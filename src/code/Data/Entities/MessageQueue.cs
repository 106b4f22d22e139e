using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>
/// A user message waiting to be sent to a chat (table "messagequeues", see MessageQueueMapping).
/// The typed <see cref="Content"/> is not mapped: it is stored as JSON in <see cref="ContentJson"/>,
/// and its concrete type follows <see cref="MessageType"/> (queued messages are "userInput").
/// </summary>
public class MessageQueue
{
    private string _messageType = string.Empty;
    private string _contentJson = string.Empty;
    private MessageContent? _content;
    private bool _contentLoaded;

    public virtual int Id { get; set; }

    public virtual int ChatId { get; set; }

    public virtual string Role { get; set; } = string.Empty;

    public virtual string MessageType
    {
        get => _messageType;
        set
        {
            if (_messageType == value) return;
            _messageType = value;
            if (_contentLoaded && _content == null) _contentLoaded = false;
        }
    }

    /// <summary>JSON of <see cref="Content"/> (mapped column contentjson).</summary>
    public virtual string ContentJson
    {
        get => _contentJson;
        set
        {
            _contentJson = value ?? string.Empty;
            _content = null;
            _contentLoaded = false;
        }
    }

    /// <summary>Typed content of the queued message (not mapped; kept in <see cref="ContentJson"/>).</summary>
    public virtual MessageContent? Content
    {
        get
        {
            if (!_contentLoaded)
            {
                _content = MessageContent.Deserialize(MessageType, _contentJson);
                _contentLoaded = true;
            }
            return _content;
        }
        set
        {
            _content = value;
            _contentLoaded = true;
            _contentJson = value?.Serialize() ?? string.Empty;
        }
    }

    public virtual string? ToolCalls { get; set; }

    public virtual string? Raw { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime? ProcessedAt { get; set; }

    public virtual int ProcessingOrder { get; set; }

    /// <summary>Model to send the message with; empty for the chat's default.</summary>
    public virtual string? Model { get; set; }

    public virtual string? ErrorMessage { get; set; }

    public virtual bool IsPaused { get; set; }

    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
