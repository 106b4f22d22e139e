namespace Code.DTOs.RemoteApi;

/// <summary>
/// Request body for POST /api/remote/chats.
/// </summary>
public class CreateChatRequestDto
{
    /// <summary>
    /// Every field is optional in the request body.
    /// </summary>
    public string? Title { get; set; }
    public string? Prompt { get; set; }
    public string? Environment { get; set; }
}

/// <summary>
/// Response for a newly created chat.
/// </summary>
public class CreateChatResponseDto
{
    public int ChatId { get; set; }
    public string Url { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Status and summary of a chat.
/// </summary>
public class ChatStatusResponseDto
{
    public int ChatId { get; set; }
    public string Status { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int MessageCount { get; set; }
    public double TotalCost { get; set; }
}

/// <summary>
/// Messages of a chat, optionally filtered by time.
/// </summary>
public class MessagesResponseDto
{
    public int ChatId { get; set; }
    public List<RemoteApiMessageDto> Messages { get; set; } = new();
    /// <summary>
    /// Null when the messages are not filtered by time.
    /// </summary>
    public string? Since { get; set; }
}

/// <summary>
/// One chat message as returned by the remote API.
/// </summary>
public class RemoteApiMessageDto
{
    public int Id { get; set; }
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts as an empty count, so it is not null unless set to null.
    /// </summary>
    public TokenCountDto Tokens { get; set; } = new();
    public double Cost { get; set; }
}

/// <summary>
/// Token counts of one message.
/// </summary>
public class TokenCountDto
{
    public int Input { get; set; }
    public int Output { get; set; }
}

/// <summary>
/// Error body returned by the remote API.
/// </summary>
public class ErrorResponseDto
{
    public string Error { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Optional, unlike Error and Message, which default to empty strings.
    /// </summary>
    public string? Details { get; set; }
}
