namespace Code.Data;

/// <summary>
/// A stored message whose typed <see cref="Content"/> is not mapped: it is kept as JSON in <see cref="ContentJson"/>,
/// and its concrete type follows <see cref="MessageType"/> (see <see cref="MessageContent.Deserialize"/>).
/// Base of <see cref="ChatMessage"/> and <see cref="MessageQueue"/>.
/// </summary>
public abstract class TypedContentRecord
{
    private string _messageType = string.Empty;
    private string _contentJson = string.Empty;
    private MessageContent? _content;
    private bool _contentLoaded;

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
            // Null is stored as an empty string, and the cached content is dropped so the next
            // read parses the new JSON.
            _contentJson = value ?? string.Empty;
            _content = null;
            _contentLoaded = false;
        }
    }

    /// <summary>Typed content (not mapped; kept in <see cref="ContentJson"/>).</summary>
    public virtual MessageContent? Content
    {
        get
        {
            if (!_contentLoaded)
            {
                // A null result is cached as well, which is why loading is tracked by a separate
                // flag and not by a null check.
                _content = MessageContent.Deserialize(MessageType, _contentJson);
                _contentLoaded = true;
            }
            return _content;
        }
        set
        {
            _content = value;
            _contentLoaded = true;
            // Writes the backing field rather than ContentJson, because that setter would clear
            // the content just assigned. A null value stores an empty string.
            _contentJson = value?.Serialize() ?? string.Empty;
        }
    }
}
