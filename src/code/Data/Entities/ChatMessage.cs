using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>
/// One message of a chat (table "chatmessages", see ChatMessageMapping).
/// The typed <see cref="Content"/> is not mapped: it is stored as JSON in <see cref="ContentJson"/>,
/// and its concrete type follows <see cref="MessageType"/> (see <see cref="MessageContent.Deserialize"/>).
/// </summary>
public class ChatMessage
{
    private string _messageType = string.Empty;
    private string _contentJson = string.Empty;
    private MessageContent? _content;
    private bool _contentLoaded;

    public virtual int Id { get; set; }

    public virtual int ChatId { get; set; }

    public virtual string? SessionId { get; set; }

    /// <summary>"user" or "assistant".</summary>
    public virtual string Role { get; set; } = string.Empty;

    /// <summary>"userInput", "output", "toolUse", "toolResult", "sessionInfo", "error", "permissionRequest", ...</summary>
    public virtual string MessageType
    {
        get => _messageType;
        set
        {
            if (_messageType == value) return;
            _messageType = value;
            // the content type follows the message type: read the JSON again on next access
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

    /// <summary>Typed content of the message (not mapped; kept in <see cref="ContentJson"/>).</summary>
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

    /// <summary>Raw stream-json line the message came from.</summary>
    public virtual string? Raw { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual double Cost { get; set; }

    public virtual int InputTokens { get; set; }

    public virtual int OutputTokens { get; set; }

    public virtual int CacheWriteTokens { get; set; }

    public virtual int CacheReadTokens { get; set; }

    public virtual int ProcessingTimeMs { get; set; }

    // Not mapped: the subagent of the message, read by ChatService.ReassignCommits.
    public virtual string? AgentId { get; set; }
    public virtual string? AgentName { get; set; }

    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
