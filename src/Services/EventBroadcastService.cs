/*
 * Pushes chat, message, queue, deploy, Kanban, statistics and proxy-log events to every client
 * connected to SvelteChatHub. Each public method shapes a DTO or anonymous payload and sends it
 * under a fixed event name with Clients.All.SendAsync. Broadcast methods catch and log their own
 * failures, so callers awaiting them do not see send errors. Four C# events let in-process
 * subscribers react to message, processing-state, chat-title and timer broadcasts, and each is
 * raised only after its SignalR send completes. Deploy output is the one stateful path: non-final
 * lines are collected per deploy name in a lock-guarded dictionary, a 100 ms timer started in the
 * constructor flushes them, and a completion or error call drains the buffer before sending its
 * final event.
 */
using Microsoft.AspNetCore.SignalR;
using Code.Hubs;
using Code.Helpers;
using Code.Models;
using Code.Models.SignalR;
using Code.DTOs;
using Code.Services.Proxy.Models;

namespace Code.Services;

/// <summary>
/// Service responsible for broadcasting chat and message events to Svelte clients via SignalR
/// </summary>
public class EventBroadcastService : IDisposable {
    private readonly ILogger<EventBroadcastService> _logger;
    private readonly SettingsService _settingsService;
    private readonly IHubContext<SvelteChatHub> _svelteChatHub;
    /// <summary>
    /// Created once in the constructor and disposed in Dispose; its callback drives
    /// ProcessDeployOutputBuffers.
    /// </summary>
    private readonly Timer? _deployOutputTimer;
    /// <summary>
    /// Guards Dispose so the timer is disposed at most once even if Dispose is called repeatedly.
    /// </summary>
    private bool _disposed = false;
    /// <summary>
    /// Event raised when a message is updated
    /// </summary>
    public event Action<int, Data.ChatMessage>? OnMessageUpdate;

    /// <summary>
    /// Event raised when chat processing state changes
    /// </summary>
    public event Action<int, bool>? OnProcessingStateChanged;

    /// <summary>
    /// Event raised when chat is updated (title, fork status, etc.)
    /// </summary>
    public event Action<int, string>? OnChatUpdated;

    /// <summary>
    /// Event raised when chat timer is updated
    /// </summary>
    public event Action<int, bool>? OnTimerUpdated;

    /// <summary>
    /// Maps each deploy name to its pending, not-yet-sent output. Every read and write happens
    /// inside a lock on this dictionary, because the timer callback runs on a thread-pool thread
    /// concurrently with callers of BroadcastDeployOutputAsync. A key is absent while its buffer is
    /// being flushed or after a completion call removed it.
    /// </summary>
    private readonly Dictionary<string, DeployOutputBuffer> _deployOutputBuffers = new();

    /// <summary>
    /// Starts the flush timer at once: the first tick comes 100 ms after construction and then
    /// every 100 ms. The task returned by ProcessDeployOutputBuffers is discarded, so the timer
    /// does not wait for one flush to finish before the next tick can start.
    /// </summary>
    public EventBroadcastService(
        IHubContext<SvelteChatHub> svelteChatHub,
        SettingsService settingsService,
        ILogger<EventBroadcastService> logger
    ) {
        _svelteChatHub = svelteChatHub;
        _settingsService = settingsService;
        _logger = logger;

        // Periodically flush buffered deploy output
        _deployOutputTimer = new Timer(
            state => _ = ProcessDeployOutputBuffers(state),
            null,
            TimeSpan.FromMilliseconds(100), // Initial delay
            TimeSpan.FromMilliseconds(100)  // Flush every 100ms
        );
    }

    /// <summary>
    /// Broadcast queued messages update to clients
    /// </summary>
    public async Task BroadcastQueuedMessagesUpdateAsync(int chatId, IEnumerable<Data.MessageQueue> queuedMessages) {
        try {
            // ToList enumerates queuedMessages once, inside the try, so a failing enumeration is
            // logged like a send failure. Content and Message carry the same formatted text, and
            // Type is always "queued". An empty input still sends an event, with an empty list.
            var queuedMessagesDto = queuedMessages.Select(qm => new QueuedMessageDto {
                Id = qm.Id,
                Content = SvelteHelpers.FormatMessageContent(qm.Content),
                Message = SvelteHelpers.FormatMessageContent(qm.Content),
                Type = "queued",
                Timestamp = qm.CreatedAt,
                IsPaused = qm.IsPaused
            }).ToList();

            var queuedMessagesEvent = new QueuedMessagesEvent(
                "queuedMessagesUpdate",
                chatId,
                queuedMessagesDto
            );

            // Sent to every connected client, not to a group for this chat, so the only chat
            // identifier receivers get is the chatId inside the payload.
            await _svelteChatHub.Clients.All.SendAsync("queuedMessagesUpdate", queuedMessagesEvent);
        } catch (Exception ex) {
            // Failures are logged and swallowed, so awaiting this method never throws and the
            // caller cannot tell whether clients received the update.
            _logger.LogError(ex, "Failed to broadcast queued messages update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast message update to clients
    /// </summary>
    public async Task BroadcastMessageUpdateAsync(int chatId, Data.ChatMessage message) {
        // When the message is filtered out, the method returns before both the SignalR send and
        // OnMessageUpdate, so in-process subscribers never see a message that clients were not
        // sent.
        try {
            // Skip broadcasting filtered messages - use centralized configuration
            if (MessageHelpers.ShouldNotRenderMessage(message, _settingsService)) {
                _logger.LogDebug("Skipping filtered message {MessageId} in EventBroadcastService", message.Id);
                return;
            }

            // Use SvelteHelpers for DTO conversion
            var messageDto = new MessageDto {
                Id = message.Id,
                Content = SvelteHelpers.FormatMessageContent(message.Content),
                Thinking = (message.Content as Data.AssistantMessageContent)?.Thinking,
                Role = SvelteHelpers.MapMessageTypeToRole(message.MessageType),
                Timestamp = message.CreatedAt,
                IsProcessing = false,
                HasError = message.MessageType == "error",
                SessionId = message.SessionId,
                ToolData = message.Content is Data.ToolUseContent toolUse ? new ToolDataDto {
                    Name = toolUse.Name,
                    Input = toolUse.Input,
                    ToolUseId = toolUse.ToolUseId
                } : null,
                ToolResultData = message.Content is Data.ToolResultContent toolResult ? new ToolResultDataDto {
                    Content = toolResult.Content,
                    IsError = toolResult.IsError,
                    ToolName = toolResult.ToolName,
                    ToolUseId = toolResult.ToolUseId
                } : null,
                ProcessingTimeMs = message.ProcessingTimeMs,
                Cost = message.Cost,
                InputTokens = message.InputTokens,
                OutputTokens = message.OutputTokens,
                CacheWriteTokens = message.CacheWriteTokens,
                CacheReadTokens = message.CacheReadTokens,
                MessageType = SvelteHelpers.MapMessageTypeToClient(message.MessageType)
            };

            // The DTO above fills Thinking only for AssistantMessageContent, ToolData only for
            // ToolUseContent and ToolResultData only for ToolResultContent, leaving the rest null.
            // HasError is true only for the exact type string "error", and IsProcessing is always
            // false. The DTO is wrapped with chatId because the send reaches every client.
            await _svelteChatHub.Clients.All.SendAsync("messageUpdate", new { chatId, message = messageDto });

            // Raised only after SendAsync completes, so a failed send notifies no subscriber. An
            // exception thrown by a subscriber is caught below and logged as a broadcast failure.
            OnMessageUpdate?.Invoke(chatId, message);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast message update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast processing state update to clients
    /// </summary>
    public async Task BroadcastProcessingStateUpdateAsync(int chatId, bool isProcessing) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("processingStateUpdate", new { chatId, isProcessing });

            // Same ordering as the message update: subscribers hear of the change only after the
            // send succeeds.
            OnProcessingStateChanged?.Invoke(chatId, isProcessing);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast processing state update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Forced broadcast of processing state update - bypasses waiting checks
    /// </summary>
    public async Task BroadcastProcessingStateForcedUpdateAsync(int chatId, bool isProcessing) {
        try {
            // Sends the same event name and payload as BroadcastProcessingStateUpdateAsync and
            // raises the same event; only the failure log text differs.
            await _svelteChatHub.Clients.All.SendAsync("processingStateUpdate", new { chatId, isProcessing });

            OnProcessingStateChanged?.Invoke(chatId, isProcessing);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast processing state forced update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast queue status update to clients
    /// </summary>
    public async Task BroadcastQueueStatusUpdateAsync(int chatId, int remainingCount, bool hasError) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("queueStatusUpdate", new { chatId, remainingCount, hasError });

            _logger.LogInformation("Broadcasted queue status update for chat {ChatId}: {RemainingCount}, {HasError}",
                chatId, remainingCount, hasError);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast queue status update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast error update to clients
    /// </summary>
    public async Task BroadcastErrorUpdateAsync(int chatId, string errorMessage) {
        try {
            // Logs at error level after a successful send, so each broadcast error also appears in
            // the log even though nothing failed here.
            await _svelteChatHub.Clients.All.SendAsync("errorUpdate", new { chatId, errorMessage });

            _logger.LogError("Broadcasted error update for chat {ChatId}: {ErrorMessage}", chatId, errorMessage);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast error update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast error update with details to clients
    /// </summary>
    public async Task BroadcastErrorUpdateAsync(int chatId, string errorMessage, string details) {
        try {
            // This overload adds a details field to the chatId and errorMessage fields sent by the
            // two-argument overload.
            await _svelteChatHub.Clients.All.SendAsync("ErrorUpdate", new { chatId, errorMessage, details });

            _logger.LogError("Broadcasted error update for chat {ChatId}: {ErrorMessage}", chatId, errorMessage);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast error update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast chat created event to clients
    /// </summary>
    public async Task BroadcastChatCreatedAsync(int chatId, string title, DateTime createdAt, int? parentChatId = null) {
        try {
            // parentChatId defaults to null when the caller omits it.
            await _svelteChatHub.Clients.All.SendAsync("chatCreated", new { chatId, title, createdAt, parentChatId });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast chat created event for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast chat deleted event to clients
    /// </summary>
    public async Task BroadcastChatDeletedAsync(int chatId) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("chatDeleted", new { chatId });

            _logger.LogInformation("Broadcasted chat deleted event for chat {ChatId}", chatId);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast chat deleted event for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast session update to clients - used for navigation to new sessions
    /// </summary>
    /// <param name="sessionId">Session ID that should be navigated to</param>
    public async Task BroadcastSessionUpdateAsync(string sessionId) {
        // Unlike most payloads here, this one carries only a session id and no chat id.
        try {
            // Broadcast session update event to all clients
            await _svelteChatHub.Clients.All.SendAsync("sessionUpdate", new {
                sessionId = sessionId
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast session update for session {SessionId}", sessionId);
        }
    }

    /// <summary>
    /// Broadcast totals update for a specific chat
    /// </summary>
    public async Task BroadcastTotalsUpdateAsync(int chatId, long totalProcessingTimeMs, double totalCost, long totalInputTokens, long totalOutputTokens, long totalCacheWriteTokens, long totalCacheReadTokens) {
        try {
            // The timestamp is taken in UTC when the payload is built. The six totals are nested
            // under data rather than placed at the top level beside chatId.
            await _svelteChatHub.Clients.All.SendAsync("totalsUpdate", new {
                reason = "totalsUpdate",
                timestamp = DateTime.UtcNow,
                chatId = chatId,
                data = new {
                    totalProcessingTimeMs,
                    totalCost,
                    totalInputTokens,
                    totalOutputTokens,
                    totalCacheWriteTokens,
                    totalCacheReadTokens
                }
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast totals update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast timer update for a specific chat
    /// </summary>
    public async Task BroadcastTimerUpdateAsync(int chatId, string formattedTime, long totalMilliseconds, bool isProcessing) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("timerUpdate", new {
                chatId = chatId,
                formattedTime = formattedTime,
                totalMilliseconds = totalMilliseconds,
                isProcessing = isProcessing
            });

            // OnTimerUpdated passes only chatId and isProcessing, so subscribers do not get the
            // formatted time or the millisecond total.
            OnTimerUpdated?.Invoke(chatId, isProcessing);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast timer update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast prompts count update to clients
    /// </summary>
    /// <param name="promptsCount">New prompts count</param>
    public async Task BroadcastPromptsCountUpdateAsync(int promptsCount) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("promptsCountUpdate", new {
                promptsCount = promptsCount
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast prompts count update");
        }
    }

    /// <summary>
    /// Broadcast commits count update for a specific chat
    /// </summary>
    /// <param name="chatId">Chat ID</param>
    /// <param name="commits">Chat commits count</param>
    public async Task BroadcastCommitsUpdateAsync(int chatId, int commits) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("commitsUpdate", new {
                chatId = chatId,
                commits = commits
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast commits update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast recent stats update for real-time analytics updates
    /// </summary>
    /// <param name="stats">Recent stats period data</param>
    public async Task BroadcastRecentStatsUpdateAsync(StatsPeriodDto stats) {
        try {
            // The DTO is placed under data unchanged and serialized by the hub protocol.
            await _svelteChatHub.Clients.All.SendAsync("recentStatsUpdate", new {
                data = stats
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast recent stats update");
        }
    }

    /// <summary>
    /// Broadcast settings update for a specific chat
    /// </summary>
    /// <param name="chatId">Chat ID</param>
    /// <param name="settings">Chat settings</param>
    public async Task BroadcastSettingsUpdateAsync(int chatId, object settings) {
        try {
            // settings is typed object, so whatever shape the caller passes is serialized
            // unchanged under settings.
            await _svelteChatHub.Clients.All.SendAsync("settingsUpdate", new {
                chatId = chatId,
                settings = settings
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast settings update for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Broadcast chat updated event to Svelte clients
    /// </summary>
    /// <param name="chatId">Chat ID</param>
    /// <param name="title">Updated chat title</param>
    public async Task BroadcastChatUpdatedAsync(int chatId, string title) {
        try {
            // Logged before the send, so this entry appears even when the send then fails.
            _logger.LogInformation("BroadcastChatUpdatedAsync called for chat {ChatId} with title: '{Title}'", chatId, title);

            await _svelteChatHub.Clients.All.SendAsync("chatUpdated", new { chatId, title });

            // Raised only after a successful send, with the same title the clients received.
            OnChatUpdated?.Invoke(chatId, title);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast chat updated event for chat {ChatId} with title: '{Title}'", chatId, title);
        }
    }

    /// <summary>
    /// Broadcast command output update to clients
    /// </summary>
    /// <param name="chatId">Chat ID where command is being executed</param>
    /// <param name="command">Command that was executed</param>
    /// <param name="output">Command output content</param>
    /// <param name="isComplete">Whether command execution is complete</param>
    /// <param name="error">Error message if command failed</param>
    public async Task BroadcastCommandOutputAsync(int chatId, string command, string output, bool isComplete, string? error = null) {
        try {
            // Every call is sent immediately, without the buffering used for deploy output. The
            // timestamp is the UTC time of the send, and isComplete and error are passed through
            // unchanged.
            await _svelteChatHub.Clients.All.SendAsync("commandOutput", new {
                chatId = chatId,
                command = command,
                output = output,
                isComplete = isComplete,
                error = error,
                timestamp = DateTime.UtcNow
            });

            _logger.LogInformation("Broadcasted command output for chat {ChatId}, command: {Command}, complete: {IsComplete}",
                chatId, command, isComplete);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast command output for chat {ChatId}, command: {Command}", chatId, command);
        }
    }

    /// <summary>
    /// Broadcast deploy output update to clients with buffering to prevent SignalR flooding
    /// </summary>
    /// <param name="deployName">Name of the deploy configuration</param>
    /// <param name="output">Command output content</param>
    /// <param name="isComplete">Whether command execution is complete</param>
    /// <param name="error">Error message if command failed</param>
    public async Task BroadcastDeployOutputAsync(string deployName, string output, bool isComplete, string? error = null) {
        // A call counts as final when isComplete is true or error is non-empty. For example,
        // isComplete false with error "x" takes the immediate path, while isComplete false with
        // error "" is buffered. Only final calls await a send; buffered calls return without
        // contacting clients.
        try {
            // For completion events, send immediately and clear buffer
            if (isComplete || !string.IsNullOrEmpty(error)) {
                DeployOutputBuffer? buffer = null;
                lock (_deployOutputBuffers) {
                    _deployOutputBuffers.TryGetValue(deployName, out buffer);
                    if (buffer != null) {
                        // The buffer is taken out of the dictionary under the lock, so a timer
                        // tick that runs afterwards no longer finds it and cannot send the same
                        // lines again.
                        _deployOutputBuffers.Remove(deployName);
                    }
                }

                // Send any remaining buffered output first
                if (buffer != null) {
                    // Flushing the buffered lines before the final event keeps them ahead of the
                    // completion message.
                    await SendBufferedDeployOutput(deployName, buffer);
                }

                // Send completion event
                await _svelteChatHub.Clients.All.SendAsync("deployOutput", new {
                    deployName = deployName,
                    output = output,
                    isComplete = isComplete,
                    error = error,
                    timestamp = DateTime.UtcNow
                });
                // Returning here keeps the final call's output out of the buffer; it travels only
                // in the event above.
                return;
            }

            // Buffer regular output to batch it
            lock (_deployOutputBuffers) {
                // The first output for a deploy name creates its buffer. The same happens after a
                // completion removed the previous one, so a later run with the same name starts
                // empty.
                if (!_deployOutputBuffers.TryGetValue(deployName, out var buffer)) {
                    buffer = new DeployOutputBuffer();
                    _deployOutputBuffers[deployName] = buffer;
                }

                // The line is only stored here; ProcessDeployOutputBuffers sends it on a later
                // tick, so this method finishes before clients receive anything.
                buffer.AppendLine(output);
                buffer.LastUpdate = DateTime.UtcNow;
            }
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast deploy output for deploy: {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Broadcast hook event to clients
    /// </summary>
    public async Task BroadcastHookEventAsync(Models.HookLogEntry hookEntry) {
        try {
            // ProcessingTime is converted from a TimeSpan to a millisecond number, and the
            // timestamp is the entry's own rather than the send time.
            await _svelteChatHub.Clients.All.SendAsync("hookEvent", new
            {
                type = "hookEvent",
                sessionId = hookEntry.SessionId,
                hookEventName = hookEntry.HookEventName,
                toolName = hookEntry.ToolName,
                success = hookEntry.Success,
                details = hookEntry.Details,
                errorMessage = hookEntry.ErrorMessage,
                processingTime = hookEntry.ProcessingTime.TotalMilliseconds,
                timestamp = hookEntry.Timestamp
            });

            _logger.LogDebug("Broadcasted hook event: {HookEventName} for session {SessionId}",
                hookEntry.HookEventName, hookEntry.SessionId);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast hook event: {HookEventName} for session {SessionId}",
                hookEntry.HookEventName, hookEntry.SessionId);
        }
    }

    /// <summary>
    /// Broadcast Kanban card created event
    /// </summary>
    public async Task BroadcastKanbanCardCreatedAsync(int cardId, int columnId, string columnName, int boardId) {
        try {
            // Card events carry board and column ids and names; only the updated event below also
            // carries a chat id.
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardCreated", new {
                type = "kanbanCardCreated",
                timestamp = DateTime.UtcNow,
                cardId = cardId,
                columnId = columnId,
                columnName = columnName,
                boardId = boardId
            });

            _logger.LogInformation("Broadcasted Kanban card created event for card {CardId} in column {ColumnName}",
                cardId, columnName);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast Kanban card created event for card {CardId}", cardId);
        }
    }

    /// <summary>
    /// Broadcast Kanban card moved event
    /// </summary>
    public async Task BroadcastKanbanCardMovedAsync(int cardId, int fromColumnId, string fromColumnName, int toColumnId, string toColumnName, int boardId) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardMoved", new {
                type = "kanbanCardMoved",
                timestamp = DateTime.UtcNow,
                cardId = cardId,
                fromColumnId = fromColumnId,
                fromColumnName = fromColumnName,
                toColumnId = toColumnId,
                toColumnName = toColumnName,
                boardId = boardId
            });

            _logger.LogInformation("Broadcasted Kanban card moved event for card {CardId} from {FromColumnName} to {ToColumnName}",
                cardId, fromColumnName, toColumnName);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast Kanban card moved event for card {CardId}", cardId);
        }
    }

    /// <summary>
    /// Broadcast Kanban card updated event
    /// </summary>
    public async Task BroadcastKanbanCardUpdatedAsync(int cardId, int columnId, string columnName, int boardId, int? chatId = null) {
        try {
            // chatId is null when the caller omits it.
            await _svelteChatHub.Clients.All.SendAsync("kanbanCardUpdated", new {
                type = "kanbanCardUpdated",
                timestamp = DateTime.UtcNow,
                cardId = cardId,
                columnId = columnId,
                columnName = columnName,
                boardId = boardId,
                chatId = chatId
            });

            _logger.LogInformation("Broadcasted Kanban card updated event for card {CardId} in column {ColumnName}, chatId: {ChatId}",
                cardId, columnName, chatId);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast Kanban card updated event for card {CardId}", cardId);
        }
    }

    #region Private Methods

    /// <summary>
    /// Process deploy output buffers and send batched output
    /// </summary>
    private async Task ProcessDeployOutputBuffers(object? state) {
        // Runs on each timer tick in three phases per buffer. A snapshot taken under the lock
        // picks buffers with pending text. Each one is then removed while its contents are sent
        // outside the lock, and the emptied buffer is put back. Sending outside the lock keeps
        // BroadcastDeployOutputAsync from waiting on network I/O.
        List<KeyValuePair<string, DeployOutputBuffer>> buffersCopy;
        lock (_deployOutputBuffers) {
            // Filtering skips idle deploys, so a tick with no new output sends nothing. ToList
            // copies the entries so the loop below does not enumerate the dictionary while it
            // changes.
            buffersCopy = _deployOutputBuffers
                .Where(kvp => !string.IsNullOrEmpty(kvp.Value.GetBufferedOutput()))
                .ToList();
        }

        foreach (var kvp in buffersCopy) {
            // Extract buffer while holding lock
            DeployOutputBuffer? buffer;
            lock (_deployOutputBuffers) {
                // If the key is gone, a completion call or another flush already took this buffer,
                // so it is skipped and its lines are not sent twice.
                if (!_deployOutputBuffers.Remove(kvp.Key, out buffer)) {
                    continue;
                }
            }

            // While the buffer is out of the dictionary, new output for the same deploy name
            // creates a fresh buffer instead of appending to the one being sent.
            await SendBufferedDeployOutput(kvp.Key, buffer);

            // Clear and reset buffer while holding lock
            buffer.Clear();
            lock (_deployOutputBuffers) {
                // TryAdd puts the cleared buffer back only if no new one was created during the
                // send. Otherwise the new buffer, which holds the newer lines, stays and this
                // empty one is dropped.
                _deployOutputBuffers.TryAdd(kvp.Key, buffer);
            }
        }
    }

    /// <summary>
    /// Send buffered deploy output to clients
    /// </summary>
    private async Task SendBufferedDeployOutput(string deployName, DeployOutputBuffer buffer) {
        try {
            // Reads the buffer's text without clearing it. Clearing is left to
            // ProcessDeployOutputBuffers, and the completion path simply drops the buffer.
            var output = buffer.GetBufferedOutput();
            // An empty buffer sends nothing. Failures are logged and not rethrown, so
            // ProcessDeployOutputBuffers still clears the buffer after a failed flush and those
            // lines are not retried.
            if (!string.IsNullOrEmpty(output)) {
                await _svelteChatHub.Clients.All.SendAsync("deployOutput", new {
                    deployName = deployName,
                    output = output,
                    isComplete = false,
                    error = (string?)null,
                    timestamp = DateTime.UtcNow
                });
            }
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to send buffered deploy output for deploy: {DeployName}", deployName);
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose() {
        // Disposing only stops the flush timer: output still in the buffers is not sent, and the
        // injected hub context is not disposed here.
        if (!_disposed) {
            _deployOutputTimer?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Broadcast stats recalculated event
    /// </summary>
    public async Task BroadcastStatsRecalculatedAsync(int chatsFixed, int tokensRemoved, string? error = null) {
        try {
            await _svelteChatHub.Clients.All.SendAsync("statsRecalculated", new {
                type = "statsRecalculated",
                timestamp = DateTime.UtcNow,
                chatsFixed = chatsFixed,
                tokensRemoved = tokensRemoved,
                error = error
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast stats recalculated event");
        }
    }

    /// <summary>
    /// Broadcast commits reassigned event
    /// </summary>
    public async Task BroadcastCommitsReassignedAsync(int chatsUpdated, int newCommits, int reassigned, string? error = null) {
        try {
            // One payload object is built and sent under two names, so clients listening for
            // either commitsReassigned or commitsRecalculated receive identical data, including
            // its type field of "commitsReassigned".
            var data = new {
                type = "commitsReassigned",
                timestamp = DateTime.UtcNow,
                chatsUpdated = chatsUpdated,
                newCommits = newCommits,
                reassigned = reassigned,
                error = error
            };

            await _svelteChatHub.Clients.All.SendAsync("commitsReassigned", data);
            // The two sends run in sequence. If the first throws, the second is not attempted and
            // the failure is logged once.
            await _svelteChatHub.Clients.All.SendAsync("commitsRecalculated", data);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast commits reassigned event");
        }
    }

    public async Task BroadcastCommitsRecalculatedAsync(int chatsUpdated, int totalCommits, string? error = null) {
        // Delegates with zero for the new and reassigned counts, so clients receive the same pair
        // of events with those fields set to 0.
        await BroadcastCommitsReassignedAsync(chatsUpdated, 0, 0, error);
    }

    /// <summary>
    /// Broadcast ClickHouse push completed event
    /// </summary>
    public async Task BroadcastClickHousePushCompletedAsync(int chatsPushed, string? error = null) {
        try {
            // Failures here, and in the subagent import and proxy log broadcasts, are logged as
            // warnings rather than errors.
            await _svelteChatHub.Clients.All.SendAsync("clickHousePushCompleted", new {
                type = "clickHousePushCompleted",
                timestamp = DateTime.UtcNow,
                chatsPushed = chatsPushed,
                error = error
            });
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to broadcast ClickHouse push completion");
        }
    }

    /// <summary>
    /// Broadcast subagent import completion event
    /// </summary>
    public async Task BroadcastSubagentImportCompletedAsync(int created, int alreadyExists, int parentNotFound, int errors, long totalMessagesImported, bool limitedByMax, string? error = null) {
        try {
            // The event name is hyphenated, unlike the camelCase names elsewhere, and clients
            // subscribe under that exact string. limitedByMax is passed through as given.
            await _svelteChatHub.Clients.All.SendAsync("subagent-import-completed", new {
                type = "subagent-import-completed",
                timestamp = DateTime.UtcNow,
                created = created,
                alreadyExists = alreadyExists,
                parentNotFound = parentNotFound,
                errors = errors,
                totalMessagesImported = totalMessagesImported,
                limitedByMax = limitedByMax,
                error = error
            });
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Failed to broadcast subagent import completion");
        }
    }

    /// <summary>
    /// Broadcast subagent stats update for real-time subagent stats updates
    /// </summary>
    public async Task BroadcastSubagentStatsUpdateAsync(int chatId, AgenticStats agenticStats, int subAgentCount) {
        try {
            // AgenticStats is sent as an object and serialized whole by the hub protocol,
            // alongside the sub-agent count.
            await _svelteChatHub.Clients.All.SendAsync("subagentStatsUpdate", new {
                type = "subagentStatsUpdate",
                timestamp = DateTime.UtcNow,
                chatId = chatId,
                agenticStats = agenticStats,
                subAgentCount = subAgentCount
            });
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to broadcast subagent stats update for chat {ChatId}", chatId);
        }
    }

        /// <summary>
        /// Broadcast proxy request logged event for live log viewer
        /// </summary>
        public async Task BroadcastProxyRequestLogged(int chatId, ProxyRequestLog log)
        {
            try
            {
                // Copies selected fields of the log record into a flat payload. The record itself
                // is not sent, so any field not listed here does not reach clients.
                await _svelteChatHub.Clients.All.SendAsync("proxyRequestLogged", new
                {
                    type = "proxyRequestLogged",
                    timestamp = DateTime.UtcNow,
                    chatId = chatId,
                    requestId = log.RequestId,
                    model = log.Model,
                    providerType = log.ProviderType,
                    promptTokens = log.PromptTokens,
                    completionTokens = log.CompletionTokens,
                    totalTokens = log.TotalTokens,
                    cacheReadTokens = log.CacheReadTokens,
                    cacheWriteTokens = log.CacheWriteTokens,
                    durationMs = log.DurationMs,
                    isError = log.IsError,
                    statusCode = log.StatusCode,
                    messagesCount = log.MessagesCount
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to broadcast proxy request log for chat {ChatId}", chatId);
            }
        }

    #endregion
}
