/*
 * Exposes HTTP endpoints under api/remote that let an outside client create a chat, check its
 * progress and read its messages. Creating a chat stores it through the chat service and, when a
 * prompt is given, passes the prompt to the message queue service for later processing. The status
 * endpoint combines the instance manager's processing flag with the queue's pending count. The
 * messages endpoint reads the stored chat and flattens each message to plain text by content type.
 * The controller keeps no state beyond its injected services, and the read endpoints answer 404
 * until a chat with that id exists.
 */
using System.Security.Claims;
using Code.DTOs.RemoteApi;
using Code.Services;
using Code.Services.ClaudeCode;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using static Code.Extensions;


namespace Code.Controllers;

/// <summary>
/// API controller for external agent third-party integrations
/// </summary>
[ApiController]
[Route("api/remote")]
public class RemoteApiController : ControllerBase
{
    /// <summary>
    /// Injected services. The chat service stores and loads chats, the queue service accepts and
    /// counts pending prompts, and the instance manager reports whether a chat is being processed
    /// right now.
    /// </summary>
    private readonly ChatService _chatService;
    private readonly MessageQueueProcessingService _queueService;
    private readonly ClaudeCodeInstanceManager _instanceManager;
    private readonly ILogger<RemoteApiController> _logger;

    public RemoteApiController(
        ChatService chatService,
        MessageQueueProcessingService queueService,
        ClaudeCodeInstanceManager instanceManager,
        ILogger<RemoteApiController> logger)
    {
        _chatService = chatService;
        _queueService = queueService;
        _instanceManager = instanceManager;
        _logger = logger;
    }

    /// <summary>
    /// Create a new chat session
    /// </summary>
    /// <remarks>
    /// Creates a new chat session and optionally sends an initial prompt for processing.
    /// If a prompt is provided, it will be queued and processed asynchronously.
    ///
    /// Example request:
    /// POST /api/remote/chats
    /// Authorization: Bearer {your-api-key}
    /// Content-Type: application/json
    ///
    /// {
    ///   "title": "Feature Development Discussion",
    ///   "prompt": "Help me implement JWT authentication for my API"
    /// }
    /// </remarks>
    [HttpPost("chats")]
    [ProducesResponseType(typeof(CreateChatResponseDto), 201)]
    [ProducesResponseType(400)]
    [ProducesResponseType(401)]
    [ProducesResponseType(503)]
    public async Task<ActionResult<CreateChatResponseDto>> CreateChat([FromBody] CreateChatRequestDto request)
    {
        // A whitespace-only prompt counts as no prompt, so nothing is enqueued and the response
        // status is "created".
        var hasPrompt = !string.IsNullOrWhiteSpace(request.Prompt);

        try
        {
            _logger.LogInformation("Creating new remote API chat with title: {Title}, environment: {Environment}, hasPrompt: {HasPrompt}",
                request.Title ?? "Remote API Chat", request.Environment ?? "default", hasPrompt);

            // A missing title falls back to "Remote API Chat". A missing environment stays null
            // and appears as "default" only in the log lines.
            var newChat = new Code.Data.Chat
            {
                Title = request.Title ?? "Remote API Chat",
                Environment = request.Environment,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The chat is saved before anything is enqueued, because the queue entry needs the id
            // returned here.
            int chatId = _chatService.CreateChat(newChat);

            if (hasPrompt)
            {
                // The null-forgiving operator is backed by the hasPrompt check above.
                await _queueService.EnqueueMessageAsync(chatId, request.Prompt!, null);
            }

            _logger.LogInformation("Successfully created chat {ChatId} with environment {Environment}",
                chatId, request.Environment ?? "default");

            // For example, chat 42 gets the relative Url "/42" and status "queued" when a prompt
            // was sent. CreatedAt echoes the value set on the entity, not a reloaded one.
            var response = new CreateChatResponseDto
            {
                ChatId = chatId,
                Url = $"/{chatId}",
                Status = hasPrompt ? "queued" : "created",
                CreatedAt = newChat.CreatedAt
            };

            // Returns 201 with an empty location string, so the client finds the chat through
            // ChatId and Url in the body.
            return Created(string.Empty, response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create chat");
            // Any exception becomes a 500 with the exception message in Details. If enqueueing
            // fails, the chat created above still exists.
            return StatusCode(500, new ErrorResponseDto
            {
                Error = "InternalServerError",
                Message = "Failed to create chat".Translate(null, null),
                Details = ex.Message
            });
        }
    }


    /// <summary>
    /// Get the status and details of a specific chat
    /// </summary>
    /// <remarks>
    /// Example request:
    /// GET /api/remote/chats/123/status
    /// Authorization: Bearer {your-api-key}
    /// </remarks>
    [HttpGet("chats/{chatId}/status")]
    [ProducesResponseType(typeof(ChatStatusResponseDto), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(401)]
    public ActionResult<ChatStatusResponseDto> GetChatStatus(int chatId)
    {
        // Loads the chat together with its messages, since MessageCount below depends on them.
        var chat = _chatService.GetChatWithMessages(chatId);

        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found", chatId);
            return NotFound(new ErrorResponseDto
            {
                Error = "NotFound",
                Message = "Chat {chatId} not found".Translate(null, new Dictionary<string, string> { ["chatId"] = chatId.ToString() })
            });
        }

        // Check if chat is currently processing
        var isProcessing = _instanceManager.IsProcessing(chatId);
        // A chat reports "processing" whenever the instance manager says so, even if more prompts
        // are waiting.
        var status = isProcessing ? "processing" : "completed";

        // Check if chat has queued messages
        var hasQueuedMessages = _queueService.GetQueuedMessageCountAsync(chatId).Result > 0;
        // The queue count is read synchronously through Result. Only an idle chat with pending
        // prompts reports "queued", and an idle chat with none reports "completed", including one
        // created without a prompt.
        if (hasQueuedMessages && !isProcessing)
        {
            status = "queued";
        }

        // MessageCount falls back to 0 when the chat's message collection is null.
        var response = new ChatStatusResponseDto
        {
            ChatId = chat.Id,
            Status = status,
            Title = chat.Title,
            CreatedAt = chat.CreatedAt,
            UpdatedAt = chat.UpdatedAt,
            MessageCount = chat.Messages?.Count ?? 0,
            TotalCost = chat.TotalCost
        };

        return Ok(response);
    }

    /// <summary>
    /// Get messages from a specific chat
    /// </summary>
    /// <param name="chatId">Chat ID</param>
    /// <param name="since">Only return messages after this timestamp (ISO 8601 format)</param>
    /// <remarks>
    /// Example request:
    /// GET /api/remote/chats/123/messages
    /// Authorization: Bearer {your-api-key}
    ///
    /// Example with timestamp filter:
    /// GET /api/remote/chats/123/messages?since=2025-01-15T10:00:00Z
    /// </remarks>
    [HttpGet("chats/{chatId}/messages")]
    [ProducesResponseType(typeof(MessagesResponseDto), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(401)]
    public ActionResult<MessagesResponseDto> GetMessages(
        int chatId,
        [FromQuery] string? since)
    {
        var chat = _chatService.GetChatWithMessages(chatId);

        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found", chatId);
            return NotFound(new ErrorResponseDto
            {
                Error = "NotFound",
                Message = "Chat {chatId} not found".Translate(null, new Dictionary<string, string> { ["chatId"] = chatId.ToString() })
            });
        }

        // Parse since timestamp if provided
        DateTimeOffset? sinceTimestamp = null;
        // A since value that cannot be parsed is ignored without an error, so every message is
        // returned. A value without an offset is read as local time by DateTimeOffset.TryParse.
        if (!string.IsNullOrEmpty(since) && DateTimeOffset.TryParse(since, out var parsedSince))
        {
            sinceTimestamp = parsedSince;
        }

        // The filter is inclusive, so a message created exactly at the since instant is returned.
        // It compares against the UTC form of the parsed value, and results come oldest first. A
        // null message collection yields an empty list rather than null.
        var messages = chat.Messages?
            .Where(m => !sinceTimestamp.HasValue || m.CreatedAt >= sinceTimestamp.Value.UtcDateTime)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new RemoteApiMessageDto
            {
                Id = m.Id,
                Role = m.Role,
                Content = ExtractContent(m),
                CreatedAt = m.CreatedAt,
                Tokens = new TokenCountDto
                {
                    Input = m.InputTokens,
                    Output = m.OutputTokens
                },
                Cost = m.Cost
            })
            .ToList() ?? new List<RemoteApiMessageDto>();

        // Since echoes the raw query string even when it was not parsed and not applied.
        var response = new MessagesResponseDto
        {
            ChatId = chat.Id,
            Messages = messages,
            Since = since
        };

        return Ok(response);
    }

    /// <summary>
    /// Extract readable content from a ChatMessage
    /// </summary>
    private string ExtractContent(Code.Data.ChatMessage message)
    {
        // Each known content type maps to its readable text, and a tool call becomes just "Tool: "
        // plus its name, for example "Tool: search". Any other type falls back to the raw stored
        // text, or to an empty string when that is null.
        return message.Content switch
        {
            Code.Data.UserInputMessageContent userMsg => userMsg.Text,
            Code.Data.AssistantMessageContent assistantMsg => assistantMsg.Content ?? string.Empty,
            Code.Data.ErrorContent errorContent => errorContent.Message,
            Code.Data.ToolUseContent toolUse => $"Tool: {toolUse.Name}",
            Code.Data.ToolResultContent toolResult => toolResult.Content,
            _ => message.Raw ?? string.Empty
        };
    }

    /// <summary>
    /// Helper method to create error responses
    /// </summary>
    protected ActionResult<ErrorResponseDto> ErrorResponse(int statusCode, string error, string message, string details = "")
    {
        // Wraps the given status code and texts in an ErrorResponseDto. Details defaults to an
        // empty string rather than null.
        return StatusCode(statusCode, new ErrorResponseDto
        {
            Error = error,
            Message = message,
            Details = details
        });
    }
}
