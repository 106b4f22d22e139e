/*
 * Serves the api/chats HTTP endpoints: listing chats, incremental list updates, creating and
 * deleting chats, starting a chat from a kanban card, usage statistics and subagent lookup. Each
 * action hands the work to ChatService and shapes the result into an anonymous JSON object.
 * GetChats and GetChatUpdates use the same projection, so a client can merge updated entries
 * straight into the list it already has. The prompt-based creation path also drives
 * MessageQueueProcessingService and EventBroadcastService to queue and announce the first message.
 * Every action catches all exceptions, logs them and returns a 500 with a translated error text.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Code.Services;
using Code.Data;
using Code.Helpers;

namespace Code.Controllers
{
    /// <summary>
    /// Message and Model default to empty strings, so a body that leaves them out deserializes to
    /// "" rather than null.
    /// </summary>
    public class SendMessageRequest
    {
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an omitted chat id binds to null instead of 0.
        /// </summary>
        public int? ChatId { get; set; }
        public string Model { get; set; } = string.Empty;
    }

    public class UpdateChatEnvironmentRequest
    {
        public string Environment { get; set; } = string.Empty;
    }

    /// <summary>
    /// Both ids are non-nullable ints, so a body that leaves one out binds it as 0 rather than
    /// failing.
    /// </summary>
    public class ContinueConversationRequest
    {
        public int ChatId { get; set; }
        public int MessageId { get; set; }
    }

    public class ContinueInNewChatRequest
    {
        public int SourceChatId { get; set; }
        /// <summary>
        /// MessageId and Message are optional, unlike SourceChatId, which binds as 0 when absent.
        /// </summary>
        public int? MessageId { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// ApiController enables binding-source inference and the automatic 400 on invalid model state
    /// before any action runs.
    /// </summary>
    [ApiController]
    [Route("api/chats")]
    public class ChatsController : ControllerBase
    {
        /// <summary>
        /// The services are supplied by dependency injection and only read afterwards.
        /// </summary>
        private readonly ChatService _chatService;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly ILogger<ChatsController> _logger;
        private readonly MessageQueueProcessingService _messageQueueProcessingService;
        private readonly SettingsService _settingsService;

        public ChatsController(ChatService chatService, ILogger<ChatsController> logger, MessageQueueProcessingService messageQueueProcessingService, EventBroadcastService eventBroadcastService, SettingsService settingsService)
        {
            _chatService = chatService;
            _logger = logger;
            _messageQueueProcessingService = messageQueueProcessingService;
            _eventBroadcastService = eventBroadcastService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns the full chat list wrapped in a results property; any failure in the service or
        /// in the projection becomes a 500.
        /// </summary>
        [HttpGet]
        public IActionResult GetChats()
        {
            try
            {
                // The lambda below adds two derived rates: TokensPerSecond is computed from
                // MessageCount, so 10 messages over 5000 ms gives 10*1000.0/5000 = 2.0, and
                // OutputTokensPerSecond from output tokens, so 3000 tokens over 6000 ms gives
                // 500.0. The > 0 guards return 0 for chats with no recorded time, because dividing
                // a double by zero would yield Infinity or NaN, which System.Text.Json rejects by
                // default.
                var chatList = _chatService.GetChatList();

                // Convert ChatListItem objects to simple objects for API response
                var result = chatList.Select(c =>
                    new
                    {
                        c.Id,
                        Title = !string.IsNullOrWhiteSpace(c.Title) ? c.Title : "untitled".Translate(),
                        Model = "",  // ChatListItem doesn't have Model - load per-chat if needed
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.MessageCount,
                        c.TotalProcessingTimeMs,
                        c.TotalCost,
                        c.TotalInputTokens,
                        c.TotalOutputTokens,
                        c.TotalCacheWriteTokens,
                        c.TotalCacheReadTokens,
                        c.Environment,  // Environment from chat table
                        c.Commits,      // Commit count
                        c.ParentChatId, // Parent chat ID (if subagent)
                        c.AgentId,      // Agent ID (if subagent)
                        c.AgentDescription, // Agent description (if subagent)
                        c.SubAgentCount, // Count of subagents for this chat
                        c.AgenticInputTokens, // Total input tokens including subagents
                        c.AgenticOutputTokens, // Total output tokens including subagents
                        c.AgenticCacheWriteTokens, // Total cache write tokens including subagents
                        c.AgenticCacheReadTokens, // Total cache read tokens including subagents
                        c.AgenticTotalCost, // Total cost including subagents
                        c.AgenticTotalProcessingTimeMs, // Total processing time including subagents
                        c.AgenticMessageCount, // Total message count including subagents
                        TokensPerSecond = c.TotalProcessingTimeMs > 0 ? (c.MessageCount * 1000.0) / c.TotalProcessingTimeMs : 0,  // Productivity metric
                        OutputTokensPerSecond = c.TotalProcessingTimeMs > 0 ? (c.TotalOutputTokens * 1000.0) / c.TotalProcessingTimeMs : 0  // Generation speed metric
                    }).ToList();

                var response = new { results = result };
                // The response is serialized here only to measure its size for the log; Ok
                // serializes it again through the MVC formatter, so the work is done twice per
                // request.
                var jsonBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(response);
                _logger.LogInformation("GetChats: Returning {ChatCount} chats, JSON payload size: {JsonSize} bytes ({JsonSizeKB:F2} KB)",
                    result.Count, jsonBytes.Length, jsonBytes.Length / 1024.0);
                return Ok(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get chats list");
                return StatusCode(500, new { error = "Failed to load chats".Translate() });
            }
        }

        // POST api/chats/create
        [HttpPost("create")]
        public Task<IActionResult> CreateChat([FromBody] CreateChatRequest? request = null)
        {
            // The setting read is blocked on with GetAwaiter().GetResult(), so the method runs
            // synchronously and wraps each result in an already completed task.
            try
            {
                // Get selected environment from settings
                var selectedEnv = _settingsService.GetSettingAsync("selectedEnvironment").GetAwaiter().GetResult();
                // A missing setting yields null, and the chat is then stored with no environment.
                var environment = selectedEnv?.ToString();

                var requestTitle = request?.Title;
                // A missing body, a blank title or the literal "untitled" all produce the
                // translated placeholder title; any other title is kept as sent.
                var isUntitled = string.IsNullOrWhiteSpace(requestTitle) || requestTitle == "untitled";

                var chat = new Chat
                {
                    SessionId = null,
                    Title = isUntitled ? "untitled".Translate() : requestTitle!,
                    Environment = environment,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Messages = new List<ChatMessage>()
                };
                // Returns the new chat's id, which the client needs in order to open the chat.
                var chatId = _chatService.CreateChat(chat);
                return Task.FromResult<IActionResult>(Ok(new
                {
                    success = true,
                    chatId = chatId,
                    message = "New chat created successfully".Translate()
                }));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create new chat");
                return Task.FromResult<IActionResult>(StatusCode(500, new
                {
                    success = false,
                    error = "Failed to create new chat".Translate()
                }));
            }
        }

        // DELETE api/chats/{id}
        [HttpDelete("{id}")]
        public IActionResult DeleteChat(int id)
        {
            try
            {
                // The controller makes no not-found distinction, so any exception from the
                // service, including one for an unknown id, becomes a 500.
                _chatService.DeleteChat(id);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete chat {ChatId}", id);
                return StatusCode(500, new { error = "Failed to delete chat".Translate() });
            }
        }

        // GET api/chats/from_prompt?promptID=123
        [HttpGet("from_prompt")]
        public async Task<IActionResult> CreateChatFromPrompt([FromQuery] int promptID)
        {
            // The card's Description becomes both the chat title and the first queued message. A
            // missing card gives 404 and a blank description gives 400, both before any chat is
            // created. The title keeps at most 50 characters plus "...", so an 80-character
            // description gives a 53-character title. Unlike CreateChat, no environment is set on
            // this chat.
            try
            {
                // Load the prompt from Code.Data.KanbanCard using the promptID
                var kanbanCard = await _chatService.GetKanbanCardById(promptID);

                if (kanbanCard is null)
                {
                    return NotFound(new { error = "Prompt not found".Translate() });
                }

                var promptContent = kanbanCard.Description;

                if (string.IsNullOrWhiteSpace(promptContent))
                {
                    return BadRequest(new { error = "Prompt content is empty".Translate() });
                }

                // Create a new chat with the prompt content as the title
                var chat = new Chat
                {
                    SessionId = null,
                    Title = promptContent.Length > 50 ? promptContent.Substring(0, 50) + "..." : promptContent,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Messages = new List<ChatMessage>()
                };
                // The chat must exist before queuing because the enqueue call needs its id.
                int chatId = _chatService.CreateChat(chat);

                // Format the prompt content
                var messageToSend = SvelteHelpers.FormatMessageContent(promptContent);

                // Use MessageQueueProcessingService to add message to queue and send when chat is not busy
                await _messageQueueProcessingService.EnqueueMessageForceQueueAsync(chatId, messageToSend, string.Empty);

                // The queue is re-read after enqueuing and broadcast so connected clients see the
                // pending message. The action then answers with a redirect to /{chatId}, which
                // sends a browser that followed this GET link straight to the new chat.
                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);

                // Redirect to the new chat using server redirect
                return Redirect($"/{chatId}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create chat from prompt {PromptID}", promptID);
                return StatusCode(500, new { error = "Failed to create chat from prompt".Translate() });
            }
        }

        [HttpGet("prompts-last-5-hours")]
        public IActionResult GetPromptsCountLast5Hours()
        {
            try
            {
                // The five-hour window is computed by the service; the controller only wraps the
                // number.
                var count = _chatService.GetPromptsCountLast5Hours();
                return Ok(new { count = count });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get prompts count for last 5 hours");
                return StatusCode(500, new { error = "Failed to get prompts count".Translate() });
            }
        }

        [HttpGet("daily-stats")]
        public IActionResult GetDailyStats()
        {
            try
            {
                // Deconstruction is by position, so this order must match the element order of the
                // tuple the service returns.
                var (promptsCount, messagesCount, totalInputTokens, totalOutputTokens, totalCacheReadTokens, totalCost) = _chatService.GetDailyStats();

                // Return raw data only - no calculations here
                // Svelte component handles all statistics and calculations
                return Ok(new
                {
                    promptsCount,
                    messagesCount,
                    totalInputTokens,
                    totalOutputTokens,
                    totalCacheReadTokens,
                    totalCost
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get daily stats");
                return StatusCode(500, new { error = "Failed to get daily stats".Translate() });
            }
        }

        [HttpGet("updates")]
        public IActionResult GetChatUpdates([FromQuery] DateTime since)
        {
            try
            {
                // The projection below must stay field-for-field identical to GetChats, including
                // the translated untitled fallback and the zero-time guards, so updated entries
                // can replace list entries on the client.
                var (updatedChats, deletedIds) = _chatService.GetChatUpdates(since);

                // Transform updated chats to match /api/chats payload format
                var transformedUpdatedChats = updatedChats.Select(c =>
                    new
                    {
                        c.Id,
                        Title = !string.IsNullOrWhiteSpace(c.Title) ? c.Title : "untitled".Translate(),
                        Model = "",  // ChatListItem doesn't have Model - load per-chat if needed
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.MessageCount,
                        c.TotalProcessingTimeMs,
                        c.TotalCost,
                        c.TotalInputTokens,
                        c.TotalOutputTokens,
                        c.TotalCacheWriteTokens,
                        c.TotalCacheReadTokens,
                        c.Environment,  // Environment from chat table
                        c.Commits,      // Commit count
                        c.ParentChatId, // Parent chat ID (if subagent)
                        c.AgentId,      // Agent ID (if subagent)
                        c.AgentDescription, // Agent description (if subagent)
                        c.SubAgentCount, // Count of subagents for this chat
                        c.AgenticInputTokens, // Total input tokens including subagents
                        c.AgenticOutputTokens, // Total output tokens including subagents
                        c.AgenticCacheWriteTokens, // Total cache write tokens including subagents
                        c.AgenticCacheReadTokens, // Total cache read tokens including subagents
                        c.AgenticTotalCost, // Total cost including subagents
                        c.AgenticTotalProcessingTimeMs, // Total processing time including subagents
                        c.AgenticMessageCount, // Total message count including subagents
                        TokensPerSecond = c.TotalProcessingTimeMs > 0 ? (c.MessageCount * 1000.0) / c.TotalProcessingTimeMs : 0,  // Productivity metric
                        OutputTokensPerSecond = c.TotalProcessingTimeMs > 0 ? (c.TotalOutputTokens * 1000.0) / c.TotalProcessingTimeMs : 0  // Generation speed metric
                    });

                // transformedUpdatedChats is a lazy Select, so the projection runs twice: once for
                // the size measurement and again when Ok serializes the result.
                object result = new
                {
                    updatedChats = transformedUpdatedChats,
                    deletedChatIds = deletedIds
                };
                var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(result);
                // The counts come from the source collections, not from the lazy projection, so
                // logging does not enumerate it a third time.
                _logger.LogInformation("GetChatUpdates: Since {Since}, returning {UpdatedCount} updated chats, {DeletedCount} deleted chats, JSON payload size: {JsonSize} bytes ({JsonSizeKB:F2} KB)",
                    since, updatedChats.Count, deletedIds.Count, jsonBytes.Length, jsonBytes.Length / 1024.0);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get chat updates since {Since}", since);
                return StatusCode(500, new { error = "Failed to get chat updates".Translate() });
            }
        }

        [HttpGet("{chatId}/subagents")]
        public IActionResult GetSubagentChats(int chatId)
        {
            try
            {
                // Returned under a subagentChats property without reshaping.
                var subagentChats = _chatService.GetSubagentChats(chatId);
                return Ok(new { subagentChats });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get subagent chats for chat {ChatId}", chatId);
                return StatusCode(500, new { error = "Failed to get subagent chats".Translate() });
            }
        }

        /// <summary>
        /// Only Title is read by CreateChat; an empty Title is treated as untitled.
        /// </summary>
        public class CreateChatRequest
        {
            public string Title { get; set; } = "";
            public string SystemMessage { get; set; } = "";
            public string SessionToken { get; set; } = "";
        }
    }
}
