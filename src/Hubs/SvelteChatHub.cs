using System.Text.Json;
using Code.Services;
using Code.Services.Build;
using Code.Services.ClaudeCode;
using Code.Data;
using Code.DTOs;
using Code.Helpers;
using Code.Models.SignalR;
using Microsoft.AspNetCore.SignalR;

namespace Code.Hubs;

/// <summary>
/// Events this hub sends go through Clients.All. Chat groups are only joined and left here.
/// </summary>
public class SvelteChatHub : Hub
{
    private readonly ChatService _chatService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ClaudeCodeInstanceManager _instanceManager;
    private readonly ILogger<SvelteChatHub> _logger;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly SettingsService _settingsService;
    private readonly ITotalTimeTracker _totalTimeTracker;
    private readonly ClientDebugLogService _clientDebugLogService;

    public SvelteChatHub(
        MessageQueueProcessingService messageQueueProcessingService,
        ChatService chatService,
        SettingsService settingsService,
        ClaudeCodeInstanceManager instanceManager,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<SvelteChatHub> logger,
        EventBroadcastService eventBroadcastService,
        ITotalTimeTracker totalTimeTracker,
        ClientDebugLogService clientDebugLogService)
    {
        _messageQueueProcessingService = messageQueueProcessingService;
        _chatService = chatService;
        _settingsService = settingsService;
        _instanceManager = instanceManager;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
        _eventBroadcastService = eventBroadcastService;
        _totalTimeTracker = totalTimeTracker;
        _clientDebugLogService = clientDebugLogService;
    }

    /// <summary>
    ///     Join a specific chat room for targeted updates
    /// </summary>
    public async Task JoinChat(int chatId)
    {
        // The group name is the chat id as text. LeaveChat removes the same string, so both must
        // format it alike.
        await Groups.AddToGroupAsync(Context.ConnectionId, chatId.ToString());


        // Send initial chat state immediately after joining group
        await SendInitialChatStateAsync(chatId);
    }

    /// <summary>
    ///     Send initial chat state to a newly joined client
    /// </summary>
    private async Task SendInitialChatStateAsync(int chatId)
    {
        // Errors are logged and not rethrown, so JoinChat still completes when the caller gets no
        // initial state.
        try
        {
            // Get current processing state
            var isProcessing = _instanceManager.IsProcessing(chatId);

            // Get existing totals from database to prevent NaN values
            var (totalCost, totalInputTokens, totalOutputTokens, totalCacheCreationTokens,
                totalCacheReadTokens, _) = _instanceManager.GetChatTotalsFromDatabase(chatId);

            // Get chat data with existing messages
            var chat = _chatService.GetChatWithMessages(chatId);
            // Load the real processing time from database
            _totalTimeTracker.LoadChatProcessingTimes(chatId);
            // Stored times must be loaded before GetTotalTime is read, or the total misses earlier
            // sessions. The cast truncates, so 1234.9 ms becomes 1234.
            var realTimeTotalMs = (long)_totalTimeTracker.GetTotalTime(chatId).TotalMilliseconds;

            // Load settings from database
            var settings = _settingsService.GetAllSettings();

            // Convert to formatted messages with client-side type names
            var formattedMessages = chat?.Messages?
                .Where(m => !MessageHelpers.ShouldNotRenderMessage(m, _settingsService))
                .Select(m => new MessageDto
                {
                    Id = m.Id,
                    Content = SvelteHelpers.FormatMessageContent(m.Content),
                    Thinking = m.Content is AssistantMessageContent assistantContent ? assistantContent.Thinking : null,
                    Role = SvelteHelpers.MapMessageTypeToRole(m.MessageType),
                    Timestamp = m.CreatedAt,
                    IsProcessing = false, // Historical messages are never processing
                    HasError = m.MessageType == "error",
                    SessionId = m.SessionId,
                    ToolData = m.Content is ToolUseContent toolUseContent
                        ? new ToolDataDto
                        {
                            Name = toolUseContent.Name,
                            Input = toolUseContent.Input,
                            ToolUseId = toolUseContent.ToolUseId
                        }
                        : null,
                    ToolResultData = m.Content is ToolResultContent toolResultContent
                        ? new ToolResultDataDto
                        {
                            Content = toolResultContent.Content,
                            IsError = toolResultContent.IsError,
                            ToolName = toolResultContent.ToolName,
                            ToolUseId = toolResultContent.ToolUseId
                        }
                        : null,
                    ProcessingTimeMs = m.ProcessingTimeMs,
                    Cost = m.Cost,
                    InputTokens = m.InputTokens,
                    OutputTokens = m.OutputTokens,
                    CacheWriteTokens = m.CacheWriteTokens,
                    CacheReadTokens = m.CacheReadTokens,
                    MessageType = SvelteHelpers.MapMessageTypeToClient(m.MessageType)
                }).ToList() ?? [];

            // Get queued messages from database
            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);

            // Send comprehensive initial state as structured event
            var initialStateEvent = new InitialStateEvent(
                "initialState",
                chatId,
                formattedMessages,
                new ChatTotals(
                    realTimeTotalMs,
                    totalCost,
                    totalInputTokens,
                    totalOutputTokens,
                    totalCacheCreationTokens,
                    totalCacheReadTokens
                ),
                new ChatSettings(
                    settings.TryGetValue("thinkingIntensity", out var ti) ? ti?.ToString() : "think",
                    _settingsService.GetBoolSetting("autoFixMode", settings),
                    _settingsService.GetBoolSetting("messageFiltering", settings),
                    settings.TryGetValue("highlightJsTheme", out var hjs) ? hjs?.ToString() : "github",
                    _settingsService.GetBoolSetting("showMessageSource", settings),
                    _settingsService.GetBoolSetting("showMessageTokens", settings),
                    _settingsService.GetBoolSetting("kanbanBoardTransparent", settings)),
                new ProcessingStateEvent("processingState", chatId, isProcessing, isProcessing,
                    isProcessing ? "processing" : "idle"),
                new QueuedMessagesEvent("queuedMessagesUpdate", chatId,
                    [.. queuedMessages.Select(qm => new QueuedMessageDto
                    {
                        Id = qm.Id,
                        Content = SvelteHelpers.FormatMessageContent(qm.Content),
                        Type = "queued",
                        Timestamp = qm.CreatedAt,
                        IsPaused = qm.IsPaused
                    })]),
                chat?.SessionId,
                chat?.MessageCount ?? 0,
                chat?.ParentChatId,
                chat?.AgentId,
                chat?.AgentDescription,
                chat != null ? _chatService.GetSubagentCount(chat.Id) : 0,
                chat is { AgenticMessageCount: > 0 }
                    ? new AgenticStats
                    {
                        TotalInputTokens = chat.AgenticInputTokens,
                        TotalOutputTokens = chat.AgenticOutputTokens,
                        TotalCacheWriteTokens = chat.AgenticCacheWriteTokens,
                        TotalCacheReadTokens = chat.AgenticCacheReadTokens,
                        TotalCost = chat.AgenticTotalCost,
                        TotalProcessingTimeMs = chat.AgenticTotalProcessingTimeMs,
                        TotalMessageCount = chat.AgenticMessageCount
                    }
                    : null
            );

            // Only the caller receives this snapshot. Missing thinkingIntensity or
            // highlightJsTheme fall back to "think" and "github", but a stored null value stays
            // null. Subagent count is 0 and agentic stats are null when the chat is missing or has
            // no agentic messages.
            await Clients.Caller.SendAsync("initialState", initialStateEvent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending initial chat state for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    ///     Leave a chat room
    /// </summary>
    public async Task LeaveChat(int chatId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, chatId.ToString());
    }

    /// <summary>
    ///     Send a message via SignalR with queue support
    /// </summary>
    public async Task SendMessage(string message, int chatId)
    {
        // Unlike SendQueuedMessage, this does not broadcast the queue list afterwards.
        await _messageQueueProcessingService.EnqueueMessageAsync(
            chatId,
            message
        );
    }

    public async Task SendQueuedMessage(string message, int chatId)
    {
        await _messageQueueProcessingService.EnqueueMessageAsync(
            chatId,
            message
        );

        // Broadcast updated queue to all clients
        var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
        // The queue is re-read after the awaited enqueue, so the broadcast list includes the new
        // entry.
        await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);
    }

    /// <summary>
    ///     Edit a queued message
    /// </summary>
    public async Task EditQueuedMessage(int id, string message, int chatId)
    {
        // The edit goes by id alone. chatId only selects which queue is re-read and broadcast.
        await _messageQueueProcessingService.UpdateQueuedMessageContentAsync(id, message);

        // Broadcast updated queue to all clients
        var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
        await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);
    }

    /// <summary>
    ///     Delete a queued message
    /// </summary>
    public async Task DeleteQueuedMessage(int id, int chatId)
    {
        // Removal goes by id alone. chatId only selects which queue is re-read and broadcast.
        await _messageQueueProcessingService.RemoveQueuedMessageAsync(id);

        // Broadcast updated queue to all clients
        var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
        await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);
    }


    /// <summary>
    ///     Stop processing for a specific chat
    /// </summary>
    public Task StopProcessing(int chatId)
    {
        // The tracker comes from a scope disposed when the method ends. The work is synchronous,
        // so a completed task is returned.
        using var scope = _serviceScopeFactory.CreateScope();
        var timeTracker = scope.ServiceProvider.GetRequiredService<ITotalTimeTracker>();
        timeTracker.StopProcessing(chatId);
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Answer AskUserQuestion tool by sending responses as user prompt
    /// </summary>
    public async Task<bool> AnswerQuestion(int chatId, int messageId, Dictionary<string, string> answers)
    {
        // Every failure, thrown or not, is reported to the caller as false rather than as a hub
        // error.
        try
        {
            _logger.LogInformation("AnswerQuestion called for chat {ChatId}, message {MessageId}", chatId, messageId);

            // Validate message exists and is a question message
            var message = _chatService.GetMessageById(messageId);
            // A missing message and any content other than an AskUserQuestion tool use both end
            // here.
            if (message?.Content is not ToolUseContent toolUseContent || toolUseContent.Name != "AskUserQuestion")
            {
                _logger.LogWarning("Question message {MessageId} not found or invalid content type", messageId);
                return false;
            }

            var sessionId = message.SessionId;
            // The answer goes out as a prompt in the question's own session, so a message without
            // one cannot be answered.
            if (string.IsNullOrEmpty(sessionId))
            {
                _logger.LogWarning("Question message {MessageId} has no session ID", messageId);
                return false;
            }

            // Format each Q&A pair on its own lines: question then answer
            var answerText = BuildAnswerText(toolUseContent.Input, answers);

            // Update message to mark as answered
            toolUseContent.Input["answers"] = new Dictionary<string, string>(answers);
            toolUseContent.Input["status"] = "answered";
            // Reassigning Content re-serializes it into ContentJson through the TypedContentRecord
            // setter. Changing toolUseContent.Input in place alone would leave the stored JSON as
            // it was.
            message.Content = toolUseContent;
            _chatService.UpdateMessage(message);

            // Send answers as regular user prompt
            _logger.LogInformation("Sending answers as user prompt to chat {ChatId} with session {SessionId}",
                chatId, sessionId);
            // The message is already saved as answered before this send. If the send throws, it
            // stays marked answered and the method returns false.
            await _instanceManager.SendMessageAsync(chatId, answerText, sessionId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in AnswerQuestion for chat {ChatId}, message {MessageId}", chatId, messageId);
            return false;
        }
    }

    /// <summary>
    ///     Build answer text with each Q&A on separate lines
    /// </summary>
    private string BuildAnswerText(Dictionary<string, object> toolInput, Dictionary<string, string> answers)
    {
        try
        {
            // Extract questions from tool input
            if (!toolInput.TryGetValue("questions", out var questionsObj) || questionsObj is not JsonElement)
            {
                // Fallback: just concatenate answers
                return string.Join("\n", answers.Select(kv => $"{kv.Key}: {kv.Value}"));
            }

            var questionsJson = (JsonElement)questionsObj;
            var lines = new List<string>();

            // Answers are keyed by question text. For example, questions ["A?","B?"] with answers
            // {"A?":"x","B?":"y"} give "A?\nx\nB?\ny". A non-array value or an entry without
            // "question" throws and falls to the values-only fallback below.
            foreach (var question in questionsJson.EnumerateArray())
            {
                var questionText = question.GetProperty("question").GetString();
                if (questionText != null && answers.TryGetValue(questionText, out var answer))
                {
                    // Format: question on its own line, answer on next line
                    lines.Add($"{questionText}\n{answer}");
                }
            }

            // When no question text matched an answer key, only the answer values are sent, joined
            // by newlines. Empty answers give an empty string.
            return lines.Count > 0 ? string.Join("\n", lines) : string.Join("\n", answers.Select(kv => kv.Value));
        }
        catch
        {
            // Fallback: just send answers
            return string.Join("\n", answers.Select(kv => kv.Value));
        }
    }

    #region Helper Methods

    /// <summary>
    /// Every overload sends "structuredEvent" to every connection, not to the chat group, so
    /// clients must filter by the chat id carried in each event. chatId is used here only for
    /// logging. Send errors are logged and swallowed, so Notify callers never see them.
    /// </summary>
    private async Task SendStructuredEvent(int chatId, MessageUpdateEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure messages reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, ProcessingStateEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure timer events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, QueueStatusEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure queue events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, QueuedMessagesEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure queue events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, TotalsUpdateEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure queue events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, TimerUpdateEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure timer events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, SettingsUpdateEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure settings events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, ChatCreatedEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure chat created events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, ChatUpdatedEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure chat updated events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, ChatDeletedEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure chat deleted events reach clients
            // regardless of their current connection state or chat join status
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, ErrorEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to ensure error messages are visible to all users
            // regardless of which chat they are currently viewing
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    private async Task SendStructuredEvent(int chatId, GitStatusUpdatedEvent eventData)
    {
        try
        {
            // Broadcast to ALL connected clients to update git status in all chat views
            await Clients.All.SendAsync("structuredEvent", eventData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending structured event for chat {ChatId}", chatId);
        }
    }

    #endregion

    #region Public Broadcasting Methods

    /// <summary>
    ///     Broadcast a message update to a specific chat
    /// </summary>
    public async Task NotifyMessageUpdate(int chatId, ChatMessage message)
    {
        // Apply filtering - don't broadcast messages that would be filtered out on client-side
        if (MessageHelpers.ShouldNotRenderMessage(message, _settingsService))
        {
            // Filtered messages are never broadcast, using the same rule as the initial snapshot.
            // Clients therefore receive the same set either way.
            _logger.LogDebug("Skipping filtered message {MessageId} in SignalR broadcast", message.Id);
            return;
        }

        // This mapping duplicates the one in SendInitialChatStateAsync. Keep both in step, or live
        // updates and the initial snapshot will show messages differently.
        var structuredMessage = new MessageDto
        {
            Id = message.Id,
            Content = SvelteHelpers.FormatMessageContent(message.Content),
            Thinking = message.Content is AssistantMessageContent assistantContent ? assistantContent.Thinking : null,
            Role = SvelteHelpers.MapMessageTypeToRole(message.MessageType),
            Timestamp = message.CreatedAt,
            IsProcessing = false, // Historical messages are never processing
            HasError = message.MessageType == "error",
            SessionId = message.SessionId,
            ToolData = message.Content is ToolUseContent toolUseContent
                ? new ToolDataDto
                {
                    Name = toolUseContent.Name, Input = toolUseContent.Input,
                    ToolUseId = toolUseContent.ToolUseId
                }
                : null,
            ToolResultData = message.Content is ToolResultContent toolResultContent
                ? new ToolResultDataDto
                {
                    Content = toolResultContent.Content,
                    IsError = toolResultContent.IsError,
                    ToolName = toolResultContent.ToolName,
                    ToolUseId = toolResultContent.ToolUseId
                }
                : null,
            ProcessingTimeMs = message.ProcessingTimeMs,
            Cost = message.Cost,
            InputTokens = message.InputTokens,
            OutputTokens = message.OutputTokens,
            CacheWriteTokens = message.CacheWriteTokens,
            CacheReadTokens = message.CacheReadTokens,
            MessageType = SvelteHelpers.MapMessageTypeToClient(message.MessageType)
        };

        var messageEvent = new MessageUpdateEvent("messageUpdate", chatId, structuredMessage);
        await SendStructuredEvent(chatId, messageEvent);
    }

    /// <summary>
    ///     Broadcast processing state change
    /// </summary>
    public async Task NotifyProcessingState(int chatId, bool isProcessing)
    {
        // isProcessing fills both flag positions, and the status text is either "processing" or
        // "idle".
        var processingEvent = new ProcessingStateEvent(
            "processingState",
            chatId,
            isProcessing,
            isProcessing,
            isProcessing ? "processing" : "idle"
        );
        await SendStructuredEvent(chatId, processingEvent);
    }

    /// <summary>
    ///     Broadcast queue status update
    /// </summary>
    public async Task NotifyQueueStatus(int chatId, int queuedCount, bool isProcessing)
    {
        var queueEvent = new QueueStatusEvent(
            "queueStatus",
            chatId,
            queuedCount,
            isProcessing
        );
        await SendStructuredEvent(chatId, queueEvent);
    }

    /// <summary>
    ///     Broadcast queued messages list (temporary messages being processed)
    /// </summary>
    public async Task NotifyQueuedMessages(int chatId, List<QueuedMessage> queuedMessages)
    {
        // Timestamp here is the send time, whereas the initial state uses each entry's CreatedAt.
        var queuedMessagesEvent = new QueuedMessagesEvent(
            "queuedMessagesUpdate",
            chatId,
            [.. queuedMessages.Select(qm => new QueuedMessageDto
            {
                Id = qm.Id,
                Content = SvelteHelpers.FormatMessageContent(qm.Content),
                Type = "queued",
                Timestamp = DateTime.UtcNow,
                IsPaused = qm.IsPaused
            })]
        );
        await SendStructuredEvent(chatId, queuedMessagesEvent);
    }

    /// <summary>
    ///     Broadcast totals update
    /// </summary>
    public async Task NotifyTotalsUpdate(int chatId, ChatTotals totals)
    {
        var totalsEvent = new TotalsUpdateEvent("totalsUpdate", chatId, totals);
        await SendStructuredEvent(chatId, totalsEvent);
    }

    /// <summary>
    ///     Broadcast timer update (sent every second during processing)
    /// </summary>
    public async Task NotifyTimerUpdate(int chatId, string formattedTime, long totalTimeMs, bool isProcessing)
    {
        var timerEvent = new TimerUpdateEvent("timerUpdate", chatId, formattedTime, totalTimeMs, isProcessing);
        await SendStructuredEvent(chatId, timerEvent);
    }

    /// <summary>
    ///     Broadcast settings update
    /// </summary>
    public async Task NotifySettingsUpdate(int chatId, ChatSettings settings)
    {
        var settingsEvent = new SettingsUpdateEvent("settingsUpdate", chatId, settings);
        await SendStructuredEvent(chatId, settingsEvent);
    }

    /// <summary>
    ///     Broadcast chat created event
    /// </summary>
    public async Task NotifyChatCreated(int chatId, string title, DateTime createdAt)
    {
        var chatCreatedEvent = new ChatCreatedEvent("chatCreated", chatId, title, createdAt);
        await SendStructuredEvent(chatId, chatCreatedEvent);
    }

    /// <summary>
    ///     Broadcast chat updated event
    /// </summary>
    public async Task NotifyChatUpdated(int chatId, string title, DateTime updatedAt, bool? isProcessing = null)
    {
        var chatUpdatedEvent = new ChatUpdatedEvent("chatUpdated", chatId, title, updatedAt, isProcessing);
        await SendStructuredEvent(chatId, chatUpdatedEvent);
    }

    /// <summary>
    ///     Broadcast chat deleted event
    /// </summary>
    public async Task NotifyChatDeleted(int chatId)
    {
        var chatDeletedEvent = new ChatDeletedEvent("chatDeleted", chatId);
        await SendStructuredEvent(chatId, chatDeletedEvent);
    }

    /// <summary>
    ///     Broadcast error event to all clients
    /// </summary>
    public async Task NotifyError(int chatId, string errorMessage, int processingTimeMs = 0, string? errorType = null)
    {
        var errorEvent = new ErrorEvent("error", chatId, errorMessage, processingTimeMs, errorType);
        await SendStructuredEvent(chatId, errorEvent);
    }

    /// <summary>
    ///     Broadcast git status updated event to all clients
    /// </summary>
    public async Task NotifyGitStatusUpdated(int chatId, string action, string? filePath = null,
        string? commitHash = null, string? commitMessage = null, string? remote = null, string? branch = null,
        string? target = null, bool? hard = null)
    {
        var gitStatusEvent = new GitStatusUpdatedEvent("gitStatusUpdated", chatId, action, filePath, commitHash,
            commitMessage, remote, branch, target, hard);
        await SendStructuredEvent(chatId, gitStatusEvent);
    }

    /// <summary>
    ///     Broadcast prompts count update to all clients
    /// </summary>
    public async Task NotifyPromptsCountUpdate(int promptsCount)
    {
        var promptsCountEvent = new PromptsCountUpdateEvent("promptsCountUpdate", promptsCount);
        // Sent under "StructuredEvent" with a capital S, while the helper overloads use
        // "structuredEvent". Unlike the helpers, exceptions propagate to the caller.
        await Clients.All.SendAsync("StructuredEvent", promptsCountEvent);
    }

    /// <summary>
    ///     Broadcast recent statistics update to all clients
    /// </summary>
    public async Task NotifyRecentStatsUpdate(object recent)
    {
        var recentStatsEvent = new RecentStatsUpdateEvent("recentStatsUpdate", recent);
        await Clients.All.SendAsync("StructuredEvent", recentStatsEvent);
        _logger.LogInformation("Broadcasted recent stats update to all clients");
    }

    /// <summary>
    ///     Broadcast a setting change to all connected clients
    /// </summary>
    public async Task NotifySettingChanged(string key, object value)
    {
        try
        {
            _logger.LogInformation("Broadcasting setting change via SignalR: {Key} = {Value}", key, value);


            var settingEvent = new SettingChangedEvent("settingChanged", key, value);
            await Clients.All.SendAsync("StructuredEvent", settingEvent);
            _logger.LogInformation("Successfully broadcasted setting change: {Key} = {Value}", key, value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast setting change: {Key} = {Value}", key, value);
        }
    }

    /// <summary>
    ///     Broadcast a context length change to all connected clients
    /// </summary>
    public async Task NotifyContextLengthChanged(int contextLength)
    {
        try
        {
            _logger.LogInformation("Broadcasting context length change via SignalR: {ContextLength}", contextLength);


            var contextEvent = new ContextLengthEvent("contextLengthChanged", contextLength);
            await Clients.All.SendAsync("StructuredEvent", contextEvent);
            _logger.LogInformation("Successfully broadcasted context length change: {ContextLength}", contextLength);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast context length change: {ContextLength}", contextLength);
        }
    }

    /// <summary>
    ///     Handle client connection - send prompts count and build list
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        // Each broadcast has its own try block, so one failing neither blocks the other nor skips
        // the base call.
        _logger.LogInformation("Client connected to SvelteChatHub: {ConnectionId}", Context.ConnectionId);

        // Broadcast current prompts count to newly connected client
        try
        {
            // NotifyPromptsCountUpdate goes to Clients.All, so every connected client receives the
            // count, not only the new one.
            var promptsCount = _chatService.GetPromptsCountLast5Hours();
            await NotifyPromptsCountUpdate(promptsCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast initial prompts count to client {ConnectionId}",
                Context.ConnectionId);
        }

        // Broadcast current build state to newly connected client
        try
        {
            // BuildSignalRService is resolved from a scope that is disposed once the broadcast
            // completes.
            using var scope = _serviceScopeFactory.CreateScope();
            var buildSignalR = scope.ServiceProvider.GetRequiredService<BuildSignalRService>();
            await buildSignalR.BroadcastBuildListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to broadcast initial build list to client {ConnectionId}", Context.ConnectionId);
        }

        // The base call runs last, after both broadcasts have been attempted.
        await base.OnConnectedAsync();
    }

    /// <summary>
    ///     Handle client disconnection
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogInformation("Client disconnected from SvelteChatHub: {ConnectionId}", Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    public Task TriggerKanbanQueueProcessing()
    {
        try
        {
            // Fire-and-forget, so the hub method returns before any processing happens. The work
            // resolves KanbanService from its own scope because the hub instance does not outlive
            // the invocation. Failures are logged inside the task since nothing awaits it.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(100);
                    using var scope = _serviceScopeFactory.CreateScope();
                    var kanbanService = scope.ServiceProvider.GetRequiredService<KanbanService>();
                    await kanbanService.ProcessQueueAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Kanban queue processing failed");
                }
            });

            _logger.LogInformation("Kanban queue processing triggered via SignalR by client {ConnectionId}",
                Context.ConnectionId);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Only a failure to schedule the task lands here. Errors from the queue processing
            // itself are caught inside the task.
            _logger.LogError(ex, "Failed to trigger Kanban queue processing from client {ConnectionId}",
                Context.ConnectionId);
            return Task.CompletedTask;
        }
    }

    #endregion

    #region Client Debug Log Methods

    /// <summary>
    ///     Initialize client error logging for a specific domain (clears log file on each load)
    /// </summary>
    public async Task InitializeClientDebugMode(string domain)
    {
        try
        {
            // The domain's log is cleared each time this runs. A failure is only logged as a
            // warning, and the client is not told.
            await _clientDebugLogService.ClearLogAsync(domain);
            _logger.LogInformation("Client debug mode initialized for domain: {Domain} by {ConnectionId}",
                domain, Context.ConnectionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize client debug mode for domain: {Domain}", domain);
        }
    }

    /// <summary>
    ///     Append a log line from client to cyririo-client.log
    /// </summary>
    public async Task SendClientDebugLog(string domain, string logLine, string logLevel = "info")
    {
        try
        {
            await _clientDebugLogService.AppendLogAsync(domain, logLine, logLevel);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write client debug log for domain: {Domain}", domain);
        }
    }

    /// <summary>
    ///     Append an error from client to cyririo-client.log
    /// </summary>
    public async Task SendClientDebugError(string domain, string errorMessage, string stackTrace)
    {
        try
        {
            await _clientDebugLogService.AppendErrorAsync(domain, errorMessage, stackTrace);
            // The error also goes to the server log, but only after the append succeeds. If the
            // append throws, only the warning is logged.
            _logger.LogError("Client error in {Domain}: {Message}", domain, errorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write client error log for domain: {Domain}", domain);
        }
    }

    #endregion
}
