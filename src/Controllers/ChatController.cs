/*
 * Exposes the HTTP API under api/chat that a chat front end uses to read a chat's messages and
 * totals, send or queue a prompt, stop or inspect a running chat, attach an earlier session to a
 * chat, fork a chat into a new one, fetch a message's raw content and read usage statistics. Each
 * action loads data through ChatService and shapes it into DTOs or anonymous objects. Work that
 * must run the agent goes to ClaudeCodeInstanceManager, or to MessageQueueProcessingService when
 * that chat is busy, and EventBroadcastService pushes queue changes out. The controller keeps no
 * state beyond the injected services. Every action wraps its body in a try/catch that logs the
 * exception and returns 500 with a translated error, while validation failures return 400 or 404
 * with a translated error object.
 */
using Microsoft.AspNetCore.Mvc;
using Code.Services;
using Code.Services.ClaudeCode;
using Code.Services.License;
using Microsoft.Extensions.Configuration;

namespace Code.Controllers;

/// <summary>
/// Attribute routing puts every action below api/chat. ApiController also makes the framework
/// answer model-binding failures with an automatic 400 before the action body runs.
/// </summary>
[ApiController]
[Route("api/chat")]
public class ChatController : ControllerBase
{
    /// <summary>
    /// The readonly fields are set once in the constructor and are only read afterwards.
    /// </summary>
    private readonly ChatService _chatService;
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<ChatController> _logger;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly SettingsService _settingsService;
    private readonly ITotalTimeTracker _totalTimeTracker;
    private readonly WorkspaceService _workspaceService;
    private readonly SkillsService _skillsService;
    private readonly LicenseService _licenseService;

    /// <summary>
    /// All dependencies come through the constructor, so the dependency injection container must be
    /// able to resolve each of these eleven service types, or the controller cannot be created for
    /// any request.
    /// </summary>
    public ChatController(ChatService chatService, ILogger<ChatController> logger,
        MessageQueueProcessingService messageQueueProcessingService,
        SettingsService settingsService, WorkspaceService workspaceService,
        ClaudeCodeInstanceManager claudeCodeInstanceManager, ITotalTimeTracker totalTimeTracker,
        EventBroadcastService eventBroadcastService, ProjectSettingsService projectSettingsService,
        SkillsService skillsService, LicenseService licenseService)
    {
        _chatService = chatService;
        _logger = logger;
        _messageQueueProcessingService = messageQueueProcessingService;
        _settingsService = settingsService;
        _workspaceService = workspaceService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _totalTimeTracker = totalTimeTracker;
        _eventBroadcastService = eventBroadcastService;
        _projectSettingsService = projectSettingsService;
        _skillsService = skillsService;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Thin wrapper that lets the DTO projection in GetMessages map stored message types to the
    /// role names the client expects through one local call.
    /// </summary>
    private string MapMessageTypeToRole(string messageType)
    {
        return Helpers.SvelteHelpers.MapMessageTypeToRole(messageType);
    }

    /// <summary>
    /// Returns the project name, the workspace, skills and current directory paths, an icon URL and
    /// an optional code URL in one object.
    /// </summary>
    [HttpGet("workspace-info")]
    public IActionResult GetWorkspaceInfo()
    {
        try
        {
            var projectName = _projectSettingsService.GetProjectName();

            var projectCodeUrl = _projectSettingsService.GetProjectCodeUrl();

            // Load icon path from settings
            var settings = _settingsService.GetAllSettings();
            // The stored icon path only decides whether an icon exists. The response never
            // contains it, only a fixed icon route.
            string? iconFullPath = settings.TryGetValue("iconPath", out var iconPathValue)
                ? iconPathValue?.ToString()
                : null;

            // Get base path for generating icon URL
            var basePath = Environment.GetEnvironmentVariable("DEV_BASE_PATH") ?? "";
            // With DEV_BASE_PATH set to /dev the URL becomes /dev/icon. With it unset or empty the
            // URL is /icon, and with no icon configured it is null.
            var iconUrl = string.IsNullOrEmpty(iconFullPath)
                ? null
                : (string.IsNullOrEmpty(basePath)
                    ? "/icon"
                    : basePath + "/icon");

            // An empty or missing project code URL is sent as null rather than as an empty string.
            return Ok(new
            {
                applicationName = projectName,
                workspacePath = _workspaceService.GetWorkspacePath(),
                skillsPath = _skillsService.GetSkillsPath(),
                currentDirectory = _workspaceService.GetCurrentDirectory(),
                iconPath = iconUrl,
                codeUrl = string.IsNullOrEmpty(projectCodeUrl) ? null : projectCodeUrl
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get workspace info");
            return StatusCode(500, new { error = "Failed to get workspace info".Translate() });
        }
    }

    /// <summary>
    /// Builds the full view of one chat: its renderable messages, its pending queued messages, its
    /// totals and its agent statistics. A chat id with no chat gives 404.
    /// </summary>
    [HttpGet("{chatId}")]
    public async Task<IActionResult> GetMessages(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat == null) return NotFound(new { error = "Chat not found".Translate() });

            // Load processing times for this chat
            _totalTimeTracker.LoadChatProcessingTimes(chatId);

            // Log total count before filtering for debugging
            var allMessages = chat.Messages?.ToList() ?? new List<Data.ChatMessage>();
            _logger.LogInformation("GetMessages: Chat {ChatId} has {TotalCount} total messages", chatId,
                allMessages.Count);

            // Filter out messages that should not be rendered
            var filteredMessages = allMessages.Where(m =>
            {
                // A message dropped here never reaches the client, so the returned list can be
                // shorter than MessageCount in the response, which is copied unfiltered from the
                // chat record.
                var shouldNotRender = Helpers.MessageHelpers.ShouldNotRenderMessage(m, _settingsService);
                if (shouldNotRender)
                    _logger.LogDebug(
                        "GetMessages: Filtered out message {MessageId} with type {MessageType}",
                        m.Id, m.MessageType);
                return !shouldNotRender;
            }).ToList();

            _logger.LogInformation("GetMessages: Chat {ChatId} returning {FilteredCount} messages after filtering",
                chatId, filteredMessages.Count);

            // Each stored message becomes a MessageDto. Thinking, ToolData and ToolResultData are
            // filled only when the content object is of the matching subtype and are null
            // otherwise. IsProcessing is false for every stored message, and HasError is true only
            // for the exact stored type error.
            var messages = filteredMessages.Select(m => new Code.DTOs.MessageDto
            {
                Id = m.Id,
                Content = Helpers.SvelteHelpers.FormatMessageContent(m.Content),
                Thinking = (m.Content as Code.Data.AssistantMessageContent)?.Thinking,
                Role = MapMessageTypeToRole(m.MessageType), // Map database types to Svelte component expected types
                Timestamp = m.CreatedAt,
                IsProcessing = false,
                HasError = m.MessageType == "error",
                SessionId = m.SessionId,
                ToolData = (m.Content as Data.ToolUseContent) is { } tu
                    ? new Code.DTOs.ToolDataDto { Name = tu.Name, Input = tu.Input, ToolUseId = tu.ToolUseId }
                    : null,
                ToolResultData = (m.Content as Data.ToolResultContent) is { } tr
                    ? new Code.DTOs.ToolResultDataDto
                    {
                        Content = tr.Content,
                        IsError = tr.IsError,
                        ToolName = tr.ToolName,
                        ToolUseId = tr.ToolUseId
                    }
                    : null,
                ProcessingTimeMs = m.ProcessingTimeMs,
                Cost = m.Cost,
                InputTokens = m.InputTokens,
                OutputTokens = m.OutputTokens,
                CacheWriteTokens = m.CacheWriteTokens,
                CacheReadTokens = m.CacheReadTokens,
                MessageType =
                    Helpers.SvelteHelpers.MapMessageTypeToClient(m.MessageType) // Also provide clean type for new logic
            }).ToList();

            // Get queued messages for this chat
            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
            // Queued messages are returned in a separate list, each with the fixed Type queued,
            // its creation time and its paused flag.
            var queuedMessagesDto = queuedMessages.Select(q => new Code.DTOs.QueuedMessageDto
            {
                Id = q.Id,
                Content = Helpers.SvelteHelpers.FormatMessageContent(q.Content),
                Type = "queued",
                Timestamp = q.CreatedAt,
                IsPaused = q.IsPaused
            }).ToList();

            // Get totals from the time tracker and the chat
            var totals = new Code.DTOs.ChatTotalsDto
            {
                TotalProcessingTimeMs = (long)_totalTimeTracker.GetTotalTime(chatId).TotalMilliseconds,
                TotalCost = chat.TotalCost,
                TotalInputTokens = chat.TotalInputTokens,
                TotalOutputTokens = chat.TotalOutputTokens,
                TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                TotalCacheReadTokens = chat.TotalCacheReadTokens
            };

            // The totals are flattened into the response root. Processing time comes from the time
            // tracker loaded above for this chat, while cost and token totals come from the chat
            // record. A blank title falls back to the translated untitled. PromptsCount is fetched
            // without a chat id, so it does not depend on chatId. AgenticStats is null unless the
            // chat has at least one agentic message.
            return Ok(new Code.DTOs.ChatResponseDto
            {
                ChatId = chat.Id,
                Title = !string.IsNullOrWhiteSpace(chat.Title) ? chat.Title : "untitled".Translate(),
                Environment = chat.Environment,
                Messages = messages,
                QueuedMessages = queuedMessagesDto,
                // Fold totals into main response root
                TotalProcessingTimeMs = totals.TotalProcessingTimeMs,
                TotalCost = totals.TotalCost,
                TotalInputTokens = totals.TotalInputTokens,
                TotalOutputTokens = totals.TotalOutputTokens,
                TotalCacheWriteTokens = totals.TotalCacheWriteTokens,
                TotalCacheReadTokens = totals.TotalCacheReadTokens,
                StartTime = chat.CreatedAt,
                EndTime = chat.UpdatedAt,
                PromptsCount = _chatService.GetPromptsCountLast5Hours(),
                MessageCount = chat.MessageCount,
                ParentChatId = chat.ParentChatId,
                AgentId = chat.AgentId,
                AgentDescription = chat.AgentDescription,
                SubAgentCount = _chatService.GetSubagentCount(chat.Id), // Count of subagent chats
                AgenticStats = chat.AgenticMessageCount > 0 ? new Code.DTOs.AgenticStatsDto
                {
                    TotalInputTokens = chat.AgenticInputTokens,
                    TotalOutputTokens = chat.AgenticOutputTokens,
                    TotalCacheWriteTokens = chat.AgenticCacheWriteTokens,
                    TotalCacheReadTokens = chat.AgenticCacheReadTokens,
                    TotalCost = chat.AgenticTotalCost,
                    TotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                    TotalMessageCount = chat.AgenticMessageCount
                } : null
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to load chat".Translate() });
        }
    }

    /// <summary>
    /// Sends a prompt to a chat, either straight to the agent instance or into the chat's queue
    /// when the chat is busy. The response only confirms that the prompt was dispatched, not that a
    /// reply exists.
    /// </summary>
    [HttpPost("send-message")]
    [Consumes("application/json")]
    public async Task<IActionResult> SendMessage([FromBody] SendMessageRequest request)
    {
        try
        {
            _logger.LogInformation("SendMessage request received: ChatId={ChatId}, Message='{Message}'",
                request.ChatId, request.Message);
            // Validate input
            if (string.IsNullOrWhiteSpace(request.Message))
                return BadRequest(new { error = "Message cannot be empty".Translate() });

            // Validate ChatId if provided
            if (request.ChatId.HasValue && request.ChatId.Value <= 0)
                return BadRequest(new { error = "Chat ID must be greater than 0".Translate() });

            // Block sending when license is not valid
            if (!_licenseService.IsValid())
            {
                // An invalid license does not fail the request. It answers 200 with isCommand true
                // and the license text as commandResponse, and nothing is sent or queued.
                var licenseStatus = _licenseService.GetLicenseStatus();
                var blockedMessage = FormatLicenseExpiredMessage(licenseStatus);
                return Ok(new { success = true, isCommand = true, commandResponse = blockedMessage });
            }

            // Replace [chat.md] placeholder with actual chat markdown path
            var messageContent = request.Message;
            // The placeholder is replaced only when a ChatId is given. Without one the text is
            // left as is, and the request is rejected further down anyway.
            if (messageContent.Contains("[chat.md]"))
            {
                if (request.ChatId.HasValue)
                {
                    var chatMarkdownPath = _chatService.GetChatMarkdownPath(request.ChatId.Value);
                    messageContent = messageContent.Replace("[chat.md]", chatMarkdownPath);
                    _logger.LogInformation("Substituted [chat.md] with {Path} in user message", chatMarkdownPath);
                }
            }

            // Append user prompt suffix from settings if configured
            var allSettings = _settingsService.GetAllSettings();
            // A non-blank suffix is joined after a blank line. For example, fix the test with the
            // suffix Be brief becomes fix the test, two newlines, then Be brief. The suffix is
            // added before formatting, so it is formatted together with the user text.
            if (allSettings.TryGetValue("userPromptSuffix", out var userPromptSuffixObj))
            {
                var userPromptSuffix = userPromptSuffixObj?.ToString();
                if (!string.IsNullOrWhiteSpace(userPromptSuffix))
                    messageContent = $"{messageContent}\n\n{userPromptSuffix}";
            }

            // The formatted text is what gets queued or sent, and it is what the response echoes
            // back.
            var formattedMessage = Helpers.SvelteHelpers.FormatMessageContent(messageContent);

            // ChatId is REQUIRED
            if (!request.ChatId.HasValue || request.ChatId.Value <= 0)
                return BadRequest(new { error = "Valid Chat ID is required".Translate() });

            // The earlier check only rejects a ChatId of zero or less when one is given, so the
            // check just above is what rejects a missing ChatId. An id with no stored chat gives
            // 404 before anything is sent.
            var chat = _chatService.GetChatById(request.ChatId.Value);
            if (chat == null)
                return NotFound(new { error = "Chat not found".Translate() });

            // Check processing state using ClaudeCodeInstanceManager
            var isProcessingChat = _claudeCodeInstanceManager.IsProcessing(request.ChatId.Value);

            // A busy chat gets the message appended to its queue together with the requested
            // model. The refreshed queue is then broadcast right away for that chat id.
            if (isProcessingChat)
            {
                // Only the first 100 characters are logged, and Math.Min keeps Substring in range
                // for shorter messages.
                _logger.LogInformation(
                    "Claude Code is active for chat {ChatId}, enqueuing message: '{Message}'",
                    chat.Id, formattedMessage.Substring(0, Math.Min(100, formattedMessage.Length)));

                // Queue the message immediately when chat is actively processing
                await _messageQueueProcessingService.EnqueueMessageAsync(chat.Id, formattedMessage, request.Model);

                // Broadcast queued messages update immediately
                var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chat.Id);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chat.Id, queuedMessages);

                _logger.LogInformation(
                    "Message enqueued for active Claude Code chat {ChatId}. Queued messages count: {Count}",
                    chat.Id, queuedMessages.Count);
            }
            else
            {
                // Process the message directly when chat is not actively processing
                var sessionId = chat.SessionId;
#pragma warning disable CS4014
                // The send is started without being awaited, so the action returns once the call
                // hands back its task. Exceptions that end up in that task do not reach this catch
                // block. An empty model string is passed as null here, while the queued path
                // passes request.Model unchanged.
                _claudeCodeInstanceManager.SendMessageAsync(chat.Id, formattedMessage,
                    sessionId, string.IsNullOrEmpty(request.Model) ? null : request.Model);
#pragma warning restore CS4014

                _logger.LogInformation("Message sent directly to inactive Claude Code chat {ChatId}", chat.Id);
            }

            // messageSent echoes the formatted text, including any appended suffix and any
            // replaced placeholder.
            return Ok(new { success = true, chatId = chat.Id, messageSent = formattedMessage });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send message");
            return StatusCode(500, new { error = "Failed to send message".Translate() });
        }
    }

    /// <summary>
    /// Stops the agent instance keyed by the chat id. It reports success whenever StopInstanceAsync
    /// returns without throwing, and it does not check here that the chat exists.
    /// </summary>
    [HttpPost("{chatId}/stop")]
    public async Task<IActionResult> StopChat(int chatId)
    {
        try
        {
            _logger.LogInformation("Stopping chat {ChatId}", chatId);

            // Stop ClaudeCode processing for the specific chat ID (not session ID)
            await _claudeCodeInstanceManager.StopInstanceAsync(chatId);

            return Ok(new { success = true, message = "Chat stopped successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to stop chat".Translate() });
        }
    }

    /// <summary>
    /// Looks the chat up first so a missing id gives 404, then hands the requested environment
    /// string to ChatService for that chat.
    /// </summary>
    [HttpPut("{chatId}/environment")]
    public IActionResult UpdateChatEnvironment(int chatId, [FromBody] UpdateChatEnvironmentRequest request)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null) return NotFound(new { error = "Chat not found".Translate() });

            _chatService.UpdateChatEnvironment(chatId, request.Environment);
            _logger.LogInformation("Updated environment for chat {ChatId} to '{Environment}'", chatId,
                request.Environment);

            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update environment for chat {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to update chat environment".Translate() });
        }
    }

    /// <summary>
    /// A lightweight status read: whether the instance manager reports the chat as processing, its
    /// session id, and its totals. Here processing time is read from the chat record rather than
    /// from the time tracker used by GetMessages, so the two endpoints can report different values.
    /// </summary>
    [HttpGet("{chatId}/status")]
    public IActionResult GetChatStatus(int chatId)
    {
        try
        {
            var chat = _chatService.GetChatById(chatId);
            if (chat == null) return NotFound(new { error = "Chat not found".Translate() });

            // Get totals from database as source of truth
            var totals = new Code.DTOs.ChatTotalsDto
            {
                TotalProcessingTimeMs = chat.TotalProcessingTimeMs,
                TotalCost = chat.TotalCost,
                TotalInputTokens = chat.TotalInputTokens,
                TotalOutputTokens = chat.TotalOutputTokens,
                TotalCacheWriteTokens = chat.TotalCacheWriteTokens,
                TotalCacheReadTokens = chat.TotalCacheReadTokens
            };

            return Ok(new
            {
                chatId = chat.Id,
                isProcessing = _claudeCodeInstanceManager.IsProcessing(chatId),
                sessionId = chat.SessionId,
                totals
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get chat status {ChatId}", chatId);
            return StatusCode(500, new { error = "Failed to get chat status".Translate() });
        }
    }

    /// <summary>
    /// Copies the session id stored on an earlier message onto the chat named by ChatId.
    /// SendMessage later passes that session id to the instance manager. The method is not async,
    /// so every exit, including the catch, returns a completed task through Task.FromResult.
    /// </summary>
    [HttpPost("continue-conversation")]
    public Task<IActionResult> ContinueConversation([FromBody] ContinueConversationRequest request)
    {
        try
        {
            // MessageId is required to find the session to continue
            if (request.MessageId <= 0) return Task.FromResult<IActionResult>(BadRequest(new { error = "Message ID must be greater than 0".Translate() }));

            _logger.LogInformation("Continue conversation requested for message {MessageId}", request.MessageId);

            // Find the Claude Code message
            var claudeCodeMessage = _chatService.GetMessageById(request.MessageId);
            if (claudeCodeMessage == null)
                return Task.FromResult<IActionResult>(NotFound(new { error = "Message not found".Translate() }));

            // Validate message has required fields
            if (claudeCodeMessage.Id <= 0)
            {
                _logger.LogWarning("Message {MessageId} has invalid ID", request.MessageId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid message: message must have a valid ID".Translate() }));
            }

            // A message that was found but has a default CreatedAt is treated as malformed and
            // gets 400.
            if (claudeCodeMessage.CreatedAt == default)
            {
            _logger.LogWarning("Message {MessageId} has invalid creation date", request.MessageId);
            return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid message: message must have a valid creation date".Translate() }));
            }

            // Use only SessionId for continuation
            var sessionId = claudeCodeMessage.SessionId;

            // A blank session id gives 400 because there is no session to attach.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                _logger.LogWarning("Message {MessageId} does not have a session ID from Claude Code", request.MessageId);
                return Task.FromResult<IActionResult>(BadRequest(new
                {
                    error =
                        "This message does not have a session ID. Only messages from Claude Code sessions can be continued.".Translate()
                }));
            }

            // Validate that session ID is not null, "null", or "undefined" (string literals)
            // Claude Code session IDs are typically UUIDs (minimum 10 characters with dashes)
            if (sessionId.Trim().Length < 3 ||
                sessionId.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                sessionId.Equals("undefined", StringComparison.OrdinalIgnoreCase) ||
                sessionId.StartsWith("session_"))
            {
                // Rejected here are ids such as null, Undefined, ab or session_42. The null and
                // undefined comparisons ignore case, but the session_ prefix check does not.
                _logger.LogWarning("Message {MessageId} has invalid session ID format: {SessionId}",
                    request.MessageId, sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new
                {
                    error = "Invalid session ID: This message does not contain a valid Claude Code session.".Translate()
                }));
            }

            // Additional validation: real Claude Code session IDs have a specific format
            if (!sessionId.Contains('-') || sessionId.Length < 10)
            {
                // Reaching this block means the id passed the first filter but has no dash or
                // fewer than 10 characters. Examples are abc-de, which has 6 characters, or
                // abcdefghijk, which has no dash. A standard UUID with dashed hex groups passes.
                _logger.LogWarning(
                    "Message {MessageId} has session ID that doesn't look like a Claude Code session: {SessionId}",
                    request.MessageId, sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new
                {
                    error = "Invalid session ID: This message does not contain a valid Claude Code session.".Translate()
                }));
            }

            // Get the current chat
            var currentChat = _chatService.GetChatById(request.ChatId);
            // ChatId is not range-checked, so a zero or unknown id simply fails this lookup and
            // gives 404.
            if (currentChat == null)
                return Task.FromResult<IActionResult>(NotFound(new { error = "Current chat not found".Translate() }));

            // Validate session ID before setting
            if (!string.IsNullOrWhiteSpace(sessionId) &&
                sessionId != "null" &&
                sessionId != "undefined" &&
                sessionId.Trim().Length >= 3)
            {
                // Set the session ID to continue from the existing Claude Code session
                currentChat.SessionId = sessionId;
                // Any earlier session id on the chat is overwritten, and UpdatedAt is set to the
                // current UTC time before the chat is handed to UpdateChat.
                currentChat.UpdatedAt = DateTime.UtcNow;

                // Update the current chat with the session
                _chatService.UpdateChat(currentChat);

                _logger.LogInformation("Session ID {SessionId} from Claude Code message {MessageId} applied to chat {ChatId}",
                    sessionId, request.MessageId, request.ChatId);
            }
            else
            {
                _logger.LogWarning("Rejecting invalid or artificial session ID in ChatController: {SessionId}", sessionId);
                return Task.FromResult<IActionResult>(BadRequest(new { error = "Invalid session ID: Session ID is not valid.".Translate() }));
            }

            // The response echoes the applied session id and the target chat id.
            return Task.FromResult<IActionResult>(Ok(new
            {
                success = true,
                sessionId,
                chatId = request.ChatId,
                message = "Successfully continued conversation from Claude Code session".Translate()
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to continue conversation for message {MessageId}", request.MessageId);
            return Task.FromResult<IActionResult>(StatusCode(500, new { error = "Failed to continue conversation".Translate() }));
        }
    }

    /// <summary>
    /// Creates a fresh chat that copies the source chat's environment and, where one can be found,
    /// a usable session id, then optionally queues a first message in it. Unlike
    /// ContinueConversation, an unusable session id does not fail the request; the new chat is
    /// simply created without one.
    /// </summary>
    [HttpPost("continue-in-new-chat")]
    public async Task<IActionResult> ContinueInNewChat([FromBody] ContinueInNewChatRequest request)
    {
        try
        {
            if (request.SourceChatId <= 0) return BadRequest(new { error = "Source chat ID must be greater than 0".Translate() });

            _logger.LogInformation("Continue in new chat requested from source chat {SourceChatId}",
                request.SourceChatId);

            // Get the source chat to copy its environment
            var sourceChat = _chatService.GetChatById(request.SourceChatId);
            if (sourceChat == null)
                return NotFound(new { error = "Source chat not found".Translate() });

            // Determine session ID to use
            string? sessionId = null;

            // An explicit MessageId takes precedence. A missing message gives 404, and the session
            // id from a found message is taken as is and then checked below.
            if (request.MessageId.HasValue && request.MessageId.Value > 0)
            {
                // Get session ID from specific message
                var message = _chatService.GetMessageById(request.MessageId.Value);
                if (message == null)
                    return NotFound(new { error = "Message not found".Translate() });

                sessionId = message.SessionId;
            }
            else
            {
                // Get the most recent message with a valid session ID from source chat
                // Include all message types, not just assistant messages
                var sourceMessages = _chatService.GetChatWithMessages(request.SourceChatId);
                // Without a MessageId, the messages are scanned from highest Id down and the first
                // non-blank session id is used. For example, with message 5 having no session and
                // message 4 having one, message 4's id is taken. If no message has one, sessionId
                // stays null.
                if (sourceMessages?.Messages != null)
                    foreach (var msg in sourceMessages.Messages.OrderByDescending(m => m.Id))
                    {
                        // Check for any non-empty session ID
                        if (!string.IsNullOrWhiteSpace(msg.SessionId))
                        {
                            sessionId = msg.SessionId;
                            break;
                        }
                    }
            }

            // Validate session ID - reject invalid values
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                // Check for invalid session ID patterns
                if (sessionId.Trim().Length < 3 ||
                    sessionId.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                    sessionId.Equals("undefined", StringComparison.OrdinalIgnoreCase) ||
                    sessionId.StartsWith("session_"))
                {
                    // An id that fails this filter is logged and cleared instead of failing the
                    // request.
                    _logger.LogWarning("Invalid session ID format: {SessionId}", sessionId);
                    sessionId = null;
                }

                // Real Claude Code session IDs are typically UUIDs, at least 10 chars long and containing dashes
                if (sessionId != null && (!sessionId.Contains('-') || sessionId.Length < 10))
                {
                    // This block is reached only when the first filter left the id in place, which
                    // is why the condition tests for null first.
                    _logger.LogWarning("Session ID doesn't look like Claude Code session: {SessionId}", sessionId);
                    sessionId = null;
                }
            }

            // Create a new chat with the source chat's environment
            var newChat = new Data.Chat
            {
                SessionId = sessionId, // This is the key for continue conversation
                Title = "untitled".Translate(),
                Environment = sourceChat.Environment, // Copy environment from source chat
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Messages = new List<Data.ChatMessage>() // Start with no messages
            };

            // CreateChat returns the new chat's id, which is then used for queuing, broadcasting
            // and the response.
            var newChatId = _chatService.CreateChat(newChat);

            // Queue the initial message for the new chat and broadcast the queue update
            if (!string.IsNullOrWhiteSpace(request.Message))
            {
                // The first message is trimmed and formatted, but unlike SendMessage it gets no
                // userPromptSuffix and no [chat.md] replacement.
                var messageContent = request.Message.Trim();
                var formattedMessage = Helpers.SvelteHelpers.FormatMessageContent(messageContent);

                // The force-queue variant is called with an empty model string, and the resulting
                // queue is broadcast under the new chat id.
                await _messageQueueProcessingService.EnqueueMessageForceQueueAsync(newChatId, formattedMessage, string.Empty);
                var queued = await _messageQueueProcessingService.GetQueuedMessagesAsync(newChatId);
                await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(newChatId, queued);
            }

            _logger.LogInformation(
                "New chat {NewChatId} created from source chat {SourceChatId} with session {SessionId}",
                newChatId, request.SourceChatId, sessionId ?? "(none)");

            // sessionId is null in the response when no usable id was found.
            return Ok(new { success = true, chatId = newChatId, sessionId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to continue in new chat from source chat {SourceChatId}",
                request.SourceChatId);
            return StatusCode(500, new { error = "Failed to continue in new chat".Translate() });
        }
    }

    /// <summary>
    /// Returns the stored Raw field of a message only when the message belongs to the chat in the
    /// route. A message from another chat gets the same 404 as a missing one.
    /// </summary>
    [HttpGet("{chatId}/message/{messageId}/raw")]
    public IActionResult GetMessageRawContent(int chatId, int messageId)
    {
        try
        {
            _logger.LogInformation("Getting raw content for message {MessageId} in chat {ChatId}", messageId, chatId);

            var message = _chatService.GetMessageById(messageId);
            if (message != null && message.ChatId == chatId)
                return Ok(new
                {
                    success = true,
                    rawContent = message.Raw,
                    messageId = message.Id,
                    chatId = message.ChatId
                });

            _logger.LogWarning("Message not found with ID {MessageId} in chat {ChatId}", messageId, chatId);
            return NotFound(new { error = "Message not found".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get raw content for message {MessageId} in chat {ChatId}", messageId,
                chatId);
            return StatusCode(500, new { error = "Failed to get raw message content".Translate() });
        }
    }

    /// <summary>
    /// Sums usage since a start time. A from value that is missing or not strictly before now falls
    /// back to UTC midnight of the current day. For example, a call at 14:30 UTC with no from
    /// counts from 00:00 UTC that day.
    /// </summary>
    [HttpGet("stats")]
    public IActionResult GetStats([FromQuery] DateTime? from = null)
    {
        try
        {
            // Validate input: from must be in the past, default to today's midnight
            var now = DateTime.UtcNow;
            // DateTime comparison uses ticks only, so a from value of Local or Unspecified kind is
            // compared as if it were UTC.
            var validFrom = from.HasValue && from.Value < now
                ? from.Value
                : new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);

            // The period stats are copied field by field into a StatsPeriodDto.
            var stats = _chatService.GetStatsForPeriod(validFrom);
            return Ok(new Code.DTOs.StatsPeriodDto
            {
                PromptsCount = stats.PromptsCount,
                MessagesCount = stats.MessagesCount,
                TotalInputTokens = stats.TotalInputTokens,
                TotalOutputTokens = stats.TotalOutputTokens,
                TotalCacheReadTokens = stats.TotalCacheReadTokens,
                TotalCost = stats.TotalCost,
                TotalProcessingTimeMs = stats.TotalProcessingTimeMs
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get stats for period");
            return StatusCode(500, new { error = "Failed to get stats".Translate() });
        }
    }

    /// <summary>
    /// Returns usage for rolling windows of 5 hours, 24 hours, 7 days and 30 days ending now, plus
    /// a Today block only when the caller supplies todayFrom. Each window is a separate
    /// GetStatsForPeriod call, so one request makes at most five of them.
    /// </summary>
    [HttpGet("stats-breakdown")]
    public IActionResult GetStatsBreakdown(DateTime? todayFrom = null)
    {
        try
        {
            var now = DateTime.UtcNow;

            // Calculate all time boundaries (all use UtcNow, no midnight normalization)
            var last5Hours = now.AddHours(-5);
            // At 12:00 UTC the boundaries fall at 07:00 the same day, at 12:00 the previous day,
            // and at the same time 7 and 30 days earlier.
            var last24Hours = now.AddHours(-24);
            var last7Days = now.AddDays(-7);
            var last30Days = now.AddDays(-30);

            // Get stats for all periods
            var stats5h = _chatService.GetStatsForPeriod(last5Hours);
            var stats24h = _chatService.GetStatsForPeriod(last24Hours);
            var stats7d = _chatService.GetStatsForPeriod(last7Days);
            var stats30d = _chatService.GetStatsForPeriod(last30Days);

            // Build response object
            var result = new Code.DTOs.StatsBreakdownDto();

            // Add "today" stats only if provided and valid (in the past)
            if (todayFrom.HasValue && todayFrom.Value < now)
            {
                // A missing or future todayFrom leaves Today null instead of falling back to
                // midnight as GetStats does.
                var todayStats = _chatService.GetStatsForPeriod(todayFrom.Value);
                result.Today = new Code.DTOs.StatsPeriodDto
                {
                    PromptsCount = todayStats.PromptsCount,
                    MessagesCount = todayStats.MessagesCount,
                    TotalInputTokens = todayStats.TotalInputTokens,
                    TotalOutputTokens = todayStats.TotalOutputTokens,
                    TotalCacheReadTokens = todayStats.TotalCacheReadTokens,
                    TotalCost = todayStats.TotalCost,
                    TotalProcessingTimeMs = todayStats.TotalProcessingTimeMs
                };
            }

            // The four rolling windows are always filled, each copied field by field into its own
            // StatsPeriodDto.
            result.Last5Hours = new Code.DTOs.StatsPeriodDto
            {
                PromptsCount = stats5h.PromptsCount,
                MessagesCount = stats5h.MessagesCount,
                TotalInputTokens = stats5h.TotalInputTokens,
                TotalOutputTokens = stats5h.TotalOutputTokens,
                TotalCacheReadTokens = stats5h.TotalCacheReadTokens,
                TotalCost = stats5h.TotalCost,
                TotalProcessingTimeMs = stats5h.TotalProcessingTimeMs
            };

            result.Last24Hours = new Code.DTOs.StatsPeriodDto
            {
                PromptsCount = stats24h.PromptsCount,
                MessagesCount = stats24h.MessagesCount,
                TotalInputTokens = stats24h.TotalInputTokens,
                TotalOutputTokens = stats24h.TotalOutputTokens,
                TotalCacheReadTokens = stats24h.TotalCacheReadTokens,
                TotalCost = stats24h.TotalCost,
                TotalProcessingTimeMs = stats24h.TotalProcessingTimeMs
            };

            result.Last7Days = new Code.DTOs.StatsPeriodDto
            {
                PromptsCount = stats7d.PromptsCount,
                MessagesCount = stats7d.MessagesCount,
                TotalInputTokens = stats7d.TotalInputTokens,
                TotalOutputTokens = stats7d.TotalOutputTokens,
                TotalCacheReadTokens = stats7d.TotalCacheReadTokens,
                TotalCost = stats7d.TotalCost,
                TotalProcessingTimeMs = stats7d.TotalProcessingTimeMs
            };

            result.Last30Days = new Code.DTOs.StatsPeriodDto
            {
                PromptsCount = stats30d.PromptsCount,
                MessagesCount = stats30d.MessagesCount,
                TotalInputTokens = stats30d.TotalInputTokens,
                TotalOutputTokens = stats30d.TotalOutputTokens,
                TotalCacheReadTokens = stats30d.TotalCacheReadTokens,
                TotalCost = stats30d.TotalCost,
                TotalProcessingTimeMs = stats30d.TotalProcessingTimeMs
            };

            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get stats breakdown");
            return StatusCode(500, new { error = "Failed to get stats breakdown".Translate() });
        }
    }

    /// <summary>
    /// Builds the markdown text that SendMessage returns in place of a reply when the license check
    /// fails. The expired wording is used only when the status is expired and carries a license.
    /// Any other invalid state gets the activate-or-purchase wording.
    /// </summary>
    private string FormatLicenseExpiredMessage(Models.LicenseStatus status)
    {
        if (status.IsExpired && status.License != null)
        {
            // Calculate days remaining (positive number representing days SINCE expiration)
            var daysSinceExpiration = Math.Abs(status.DaysRemaining);
            // DaysRemaining is made positive, so -3 becomes 3 days ago, while 0 gives today.
            var daysText = daysSinceExpiration == 0 ? "today" : "{days} days ago".Translate(null, new Dictionary<string, string> { ["days"] = daysSinceExpiration.ToString() });

            var brand = Services.BrandService.Current.CurrentBrand;
            return "{productName} license expired {daysText}, please [click here](license://open) to update your license or visit [{url}]({url}) to upgrade.".Translate(null, new Dictionary<string, string>
            {
                ["productName"] = brand.ProductName,
                ["daysText"] = daysText,
                ["url"] = brand.GetUrl("code/license")
            });
        }
        else
        {
            // This branch reads the product name and URL from the current brand just as the
            // expired branch does, so both texts follow the active brand.
            return "No valid {productName} license found, please [click here](license://open) to activate your license or visit [{url}]({url}) to purchase.".Translate(null, new Dictionary<string, string>
            {
                ["productName"] = Services.BrandService.Current.CurrentBrand.ProductName,
                ["url"] = Services.BrandService.Current.GetUrl("code/license")
            });
        }
    }
}
