/*
 * Runs a database-backed, per-chat queue of user messages and hands them one at a time to the
 * instance manager whenever that chat is idle. The enqueue, edit, pause and remove methods each
 * open a fresh DI scope through ExecuteWithScopeAsync, change MessageQueue rows, and then
 * broadcast the chat's full queue list. A one-second timer started in StartAsync sweeps every chat
 * that has unpaused rows. When the manager's processing-state event reports a chat going idle, the
 * service sends a stats broadcast, pushes analytics, and runs a targeted sweep of that chat two
 * seconds later. Per-chat semaphores and an active flag allow one drain loop per chat, and each
 * message is deleted from the queue before it is sent.
 */
using Code.Data;
using Code.Data.NHibernate;
using static Code.Extensions;
using Code.Hubs;
using Code.Services.ClaudeCode;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using NHibernate.Linq;
using System.Collections.Concurrent;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace Code.Services
{
    /// <summary>
    /// The coordination state (semaphores, active flags, push timestamps) lives in memory on this
    /// instance, while the queue itself is the set of MessageQueue rows in the database.
    /// </summary>
    public class MessageQueueProcessingService : IHostedService, IDisposable
    {
        /// <summary>
        /// The factory is kept instead of a DbContext or ChatService because those are resolved
        /// fresh for every operation in ExecuteWithScopeAsync.
        /// </summary>
        private readonly IServiceScopeFactory serviceScopeFactory;
        private readonly ClaudeCodeInstanceManager claudeCodeInstanceManager;
        private readonly EventBroadcastService eventBroadcastService;
        private readonly ILogger<MessageQueueProcessingService> logger;
        private readonly IClickHouseAnalyticsService clickHouseAnalytics;
        private readonly ProjectSettingsService projectSettingsService;
        private readonly SemaphoreSlim _processingMutex = new(1, 1);
        /// <summary>
        /// One SemaphoreSlim(1, 1) per chat, created the first time that chat is processed; entries
        /// are disposed and cleared only in Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<int, SemaphoreSlim> _chatProcessingSemaphores = new();
        /// <summary>
        /// True while a drain loop for the chat is running; ProcessChatQueueAsync checks it before
        /// it tries the semaphore.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _chatProcessingActive = new();
        /// <summary>
        /// Time of the last analytics push for each chat, used to skip repeat pushes within 10
        /// seconds; entries are overwritten and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> _clickHousePushedChats = new();
        /// <summary>
        /// Created in StartAsync and disposed in both StopAsync and Dispose.
        /// </summary>
        private Timer? _processingTimer;

        public MessageQueueProcessingService(
            IServiceScopeFactory serviceScopeFactory,
            ClaudeCodeInstanceManager claudeCodeInstanceManager,
            EventBroadcastService eventBroadcastService,
            ILogger<MessageQueueProcessingService> logger,
            IClickHouseAnalyticsService clickHouseAnalytics,
            ProjectSettingsService projectSettingsService)
        {
            this.serviceScopeFactory = serviceScopeFactory;
            this.claudeCodeInstanceManager = claudeCodeInstanceManager;
            this.eventBroadcastService = eventBroadcastService;
            this.logger = logger;
            this.clickHouseAnalytics = clickHouseAnalytics;
            this.projectSettingsService = projectSettingsService;
            // The subscription drives follow-up work when a chat goes idle; it is removed again in
            // both StopAsync and Dispose.
            this.claudeCodeInstanceManager.OnProcessingStateChanged += OnClaudeProcessingStateChanged;
        }

        public void Dispose()
        {
            _processingMutex?.Dispose();
            _processingTimer?.Dispose();
            claudeCodeInstanceManager.OnProcessingStateChanged -= OnClaudeProcessingStateChanged;

            // Each per-chat semaphore is disposed before the dictionaries are cleared.
            foreach (var semaphore in _chatProcessingSemaphores.Values)
            {
                semaphore.Dispose();
            }
            _chatProcessingSemaphores.Clear();
            _chatProcessingActive.Clear();
        }

        // Event for notifying queue status changes
        public event Action<int, int>? OnQueueStatusChanged; // chatId, queueCount

        /// <summary>
        /// Helper method to execute database operations within a scoped service context
        /// </summary>
        private async Task<T> ExecuteWithScopeAsync<T>(Func<CodeDbContext, ChatService, Task<T>> operation)
        {
            // The scope, and with it the context and chat service, is disposed once the
            // operation's task completes, so these services must only be used inside the
            // operation.
            using var scope = serviceScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            return await operation(context, chatService);
        }

        /// <summary>
        /// Helper method for void operations within scoped context
        /// </summary>
        private async Task ExecuteWithScopeAsync(Func<CodeDbContext, ChatService, Task> operation)
        {
            using var scope = serviceScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            await operation(context, chatService);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Message queue processing service starting");

            // Start processing timer - check every 1 second
            _processingTimer = new Timer(ProcessQueue, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Message queue processing service stopping");

            // Disposing the timer stops future ticks but does not wait for a sweep that is already
            // running.
            _processingTimer?.Dispose();
            claudeCodeInstanceManager.OnProcessingStateChanged -= OnClaudeProcessingStateChanged;

            return Task.CompletedTask;
        }

        public async Task<MessageQueue> EnqueueMessageAsync(int chatId, string message, string? model = null)
        {
            // Only the first 100 characters are logged; Math.Min keeps Substring in range, so a
            // 40-character message is logged whole.
            logger.LogInformation("Message will be queued for chat {ChatId}: '{Message}'",
                chatId, message.Substring(0, Math.Min(100, message.Length)));

            try
            {
                var result = await ExecuteWithScopeAsync(async (context, _) =>
                {
                    logger.LogDebug("Creating queue item for chat {ChatId}", chatId);

                    // Create the message content that will be sent to the LLM
                    var userMessageContent = new UserInputMessageContent { Text = message };
                    // Raw holds the message in a nested type/role/content shape, while Content
                    // holds the typed object that ProcessMessageAsync later reads Text from.
                    var userMessageRaw = JsonSerializer.Serialize(new
                    {
                        type = "user",
                        message = new
                        {
                            role = "user",
                            content = new[] { new { type = "text", text = message } }
                        }
                    });

                    // Get next order number
                    var nextOrder = await context.MessageQueues
                        .Where(q => q.ChatId == chatId)
                        .CountAsync() + 1;

                    // nextOrder is the count of all rows for the chat, paused ones included, plus
                    // one; a chat with 3 rows gets order 4.
                    logger.LogDebug("Creating MessageQueue object for chat {ChatId}, order {Order}", chatId, nextOrder);

                    // Create MessageQueue entry
                    var queueItem = new MessageQueue
                    {
                        ChatId = chatId,
                        Role = "user",
                        MessageType = "userInput",
                        Content = userMessageContent,
                        Raw = userMessageRaw,
                        ProcessingOrder = nextOrder,
                        Model = model ?? string.Empty,
                        IsPaused = false,
                        CreatedAt = DateTime.UtcNow
                    };

                    logger.LogDebug("Adding queue item to context for chat {ChatId}", chatId);

                    // Add to database queue
                    context.Add(queueItem);

                    logger.LogDebug("Saving changes to database for chat {ChatId}", chatId);
                    // The save must finish before GetQueuedMessagesAsync runs, because that method
                    // reads through its own scope and would otherwise not see the new row.
                    await context.SaveChangesAsync();

                    logger.LogInformation("Successfully saved queue item {QueueItemId} for chat {ChatId}",
                        queueItem.Id, chatId);

                    logger.LogDebug("Broadcasting queued messages update for chat {ChatId}", chatId);

                    // Broadcast queued messages update
                    var queuedMessages = await GetQueuedMessagesAsync(chatId);
                    // The broadcast carries the chat's whole list ordered by CreatedAt, paused
                    // items included, not just the new item.
                    await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);

                    logger.LogInformation("Message enqueued for chat {ChatId}, order {Order}, queue item ID: {QueueItemId}",
                        chatId, nextOrder, queueItem.Id);

                    return queueItem;
                });

                return result;
            }
            catch (Exception ex)
            {
                // The error is logged with the same 100-character preview and then rethrown so the
                // caller still sees the failure.
                logger.LogException(ex, "Failed to enqueue message for chat {ChatId}: '{Message}'", chatId,
                    message.Substring(0, Math.Min(100, message.Length)));
                throw;
            }
        }

        /// <summary>
        /// Builds and saves the same row as EnqueueMessageAsync but without step logging or a
        /// catch, so failures reach the caller unlogged here.
        /// </summary>
        public async Task<MessageQueue> EnqueueMessageForceQueueAsync(int chatId, string message, string? model = null)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                // Create the message content that will be sent to the LLM
                var userMessageContent = new UserInputMessageContent { Text = message };
                var userMessageRaw = JsonSerializer.Serialize(new
                {
                    type = "user",
                    message = new
                    {
                        role = "user",
                        content = new[] { new { type = "text", text = message } }
                    }
                });

                // Get next order number
                var nextOrder = await context.MessageQueues
                    .Where(q => q.ChatId == chatId)
                    .CountAsync() + 1;

                // Create MessageQueue entry
                var queueItem = new MessageQueue
                {
                    ChatId = chatId,
                    Role = "user",
                    MessageType = "userInput",
                    Content = userMessageContent,
                    Raw = userMessageRaw,
                    ProcessingOrder = nextOrder,
                    Model = model ?? string.Empty,
                    IsPaused = false,
                    CreatedAt = DateTime.UtcNow
                };

                // Add to database queue
                context.Add(queueItem);

                await context.SaveChangesAsync();

                // Broadcast queued messages update
                var queuedMessages = await GetQueuedMessagesAsync(chatId);
                await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessages);

                logger.LogInformation("Message force-enqueued for chat {ChatId}, order {Order}",
                    chatId, nextOrder);

                return queueItem;
            });
        }

        /// <summary>
        /// Returns every row for the chat, paused ones included, ordered by CreatedAt rather than
        /// ProcessingOrder; this is the list every broadcast sends.
        /// </summary>
        public async Task<List<MessageQueue>> GetQueuedMessagesAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId)
                    .OrderBy(q => q.CreatedAt)
                    .ToListAsync();
            });
        }

        /// <summary>
        /// Unpaused rows only, oldest first; this snapshot is what a drain loop iterates.
        /// </summary>
        public async Task<List<MessageQueue>> GetActiveQueuedMessagesAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId && !q.IsPaused)
                    .OrderBy(q => q.CreatedAt)
                    .ToListAsync();
            });
        }

        /// <summary>
        /// Returns the oldest unpaused row for the chat, or null when there is none.
        /// </summary>
        public async Task<MessageQueue?> GetNextQueuedMessageAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId && !q.IsPaused)
                    .OrderBy(q => q.CreatedAt)
                    .FirstOrDefaultAsync();
            });
        }

        /// <summary>
        /// Counts unpaused rows only; this is the figure passed to OnQueueStatusChanged and the
        /// queue-status broadcast.
        /// </summary>
        public async Task<int> GetQueuedMessageCountAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId && !q.IsPaused)
                    .CountAsync();
            });
        }

        /// <summary>
        /// Paused rows count here, so this can return true while GetQueuedMessageCountAsync returns
        /// 0.
        /// </summary>
        public async Task<bool> HasQueuedMessagesAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId)
                    .AnyAsync();
            });
        }

        /// <summary>
        /// Unpaused rows across all chats; the timer sweep and the monitoring methods at the end of
        /// the class read from this.
        /// </summary>
        public async Task<List<MessageQueue>> GetAllQueuedMessagesAsync()
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => !q.IsPaused)
                    .OrderBy(q => q.CreatedAt)
                    .ToListAsync();
            });
        }

        public async Task ClearChatQueueAsync(int chatId)
        {
            await ExecuteWithScopeAsync(async (context, _) =>
            {
                // Rows are loaded and removed one by one; a chat with no rows saves nothing but
                // still broadcasts an empty list.
                var queuedMessages = await context.MessageQueues
                    .Where(q => q.ChatId == chatId)
                    .ToListAsync();

                foreach (var message in queuedMessages)
                {
                    context.Remove(message);
                }

                await context.SaveChangesAsync();

                // Broadcast queued messages update (should be empty now)
                var queuedMessagesList = await GetQueuedMessagesAsync(chatId);
                await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(chatId, queuedMessagesList);

                logger.LogInformation("Cleared {Count} queued messages for chat {ChatId}",
                    queuedMessages.Count, chatId);
            });
        }

        /// <summary>
        /// Returns the newest unpaused CreatedAt, cast to nullable so that an empty result gives
        /// null instead of DateTime.MinValue.
        /// </summary>
        public async Task<DateTime?> GetLastQueuedMessageTimeAsync(int chatId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .Where(q => q.ChatId == chatId && !q.IsPaused)
                    .OrderByDescending(q => q.CreatedAt)
                    .Select(q => (DateTime?)q.CreatedAt)
                    .FirstOrDefaultAsync();
            });
        }

        /// <summary>
        /// Replaces only the Text of the stored content and keeps its other fields; an unknown
        /// queueId does nothing and broadcasts nothing.
        /// </summary>
        public async Task UpdateQueuedMessageContentAsync(int queueId, string newContent)
        {
            await ExecuteWithScopeAsync(async (context, _) =>
            {
                var queuedMessage = await context.MessageQueues
                    .FirstOrDefaultAsync(q => q.Id == queueId);

                if (queuedMessage != null)
                {
                    // Update content in database
                    var options = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                        WriteIndented = false,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    };
                    // If deserializing ContentJson throws or yields null, a new empty content
                    // object is used, so in that case only the new text survives.
                    UserInputMessageContent? content;
                    try
                    {
                        content = JsonSerializer.Deserialize<UserInputMessageContent>(queuedMessage.ContentJson, options);
                    }
                    catch
                    {
                        content = new UserInputMessageContent();
                    }
                    content ??= new UserInputMessageContent();
                    content.Text = newContent;
                    // The edit is written to ContentJson, the serialized form of the content.
                    queuedMessage.ContentJson = content.Serialize();

                    try
                    {
                        // A StaleObjectStateException here means another operation deleted or
                        // changed the row first; the method then returns without broadcasting.
                        await context.SaveChangesAsync();
                    }
                    catch (NHibernate.StaleObjectStateException)
                    {
                        // Item already deleted/modified by another process - this is acceptable in race conditions
                        logger.LogWarning("Queue item {QueueId} was already removed or modified by another process",
                            queueId);
                        return; // Exit early - the update is no longer relevant
                    }

                    // Broadcast queued messages update
                    var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                    await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);

                    logger.LogInformation("Updated queued message {QueueId} content", queueId);
                }
            });
        }

        public async Task<MessageQueue?> GetQueuedMessageByIdAsync(int queueId)
        {
            return await ExecuteWithScopeAsync(async (context, _) =>
            {
                return await context.MessageQueues
                    .FirstOrDefaultAsync(q => q.Id == queueId);
            });
        }

        /// <summary>
        /// A missing id only logs a warning and a stale-state conflict is swallowed, so in both
        /// cases the method returns normally; any other save error is logged and rethrown.
        /// </summary>
        public async Task RemoveQueuedMessageAsync(int queueId)
        {
            await ExecuteWithScopeAsync(async (context, _) =>
            {
                var queuedMessage = await context.MessageQueues
                    .FirstOrDefaultAsync(q => q.Id == queueId);

                if (queuedMessage != null)
                {
                    logger.LogInformation("Removing queued message {QueueId} for chat {ChatId}", queueId, queuedMessage.ChatId);

                    // The broadcast inside the try runs only after a successful delete, so clients
                    // are not sent a list when the save failed.
                    context.Remove(queuedMessage);
                    try
                    {
                        var changes = await context.SaveChangesAsync();
                        logger.LogInformation("SaveChangesAsync returned {Changes} changes for removing queue item {QueueId}", changes, queueId);

                        // Broadcast queued messages update
                        var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                        logger.LogInformation("After removal, found {Count} remaining queued messages for chat {ChatId}",
                            queuedMessages.Count, queuedMessage.ChatId);

                        await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);

                        logger.LogInformation("Successfully removed queued message {QueueId}", queueId);
                    }
                    catch (NHibernate.StaleObjectStateException)
                    {
                        // Item already removed by another process (race condition) - this is acceptable
                        logger.LogWarning("Queue item {QueueId} was already removed by another process", queueId);
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex, "Failed to remove queued message {QueueId}", queueId);
                        throw;
                    }
                }
                else
                {
                    logger.LogWarning("Queue item {QueueId} not found in database", queueId);
                }
            });
        }
        /// <summary>
        /// Paused rows are skipped by the drain, count and sweep queries but stay in the full list
        /// that clients receive.
        /// </summary>
        public async Task ToggleMessagePauseAsync(int queueId, bool isPaused)
        {
            await ExecuteWithScopeAsync(async (context, _) =>
            {
                var queuedMessage = await context.MessageQueues
                    .FirstOrDefaultAsync(q => q.Id == queueId);
                if (queuedMessage != null)
                {
                    queuedMessage.IsPaused = isPaused;
                    try
                    {
                        await context.SaveChangesAsync();
                    }
                    catch (NHibernate.StaleObjectStateException)
                    {
                        // Item already deleted/modified by another process - this is acceptable in race conditions
                        logger.LogWarning("Queue item {QueueId} was already removed or modified by another process",
                            queueId);
                        return; // Exit early - the toggle is no longer relevant
                    }

                    // Broadcast queued messages update
                    var queuedMessages = await GetQueuedMessagesAsync(queuedMessage.ChatId);
                    await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queuedMessage.ChatId, queuedMessages);
                    logger.LogInformation("Toggled pause state for queued message {QueueId} to {IsPaused}", queueId, isPaused);
                }
                else
                {
                    logger.LogInformation("Queue item {QueueId} not found or not in queued status", queueId);
                }
            });
        }

        /// <summary>
        /// This is async void because it is the timer callback, so the catch is what stops an
        /// exception from escaping onto the thread pool. An int state comes from
        /// OnClaudeProcessingStateChanged and targets one chat; the timer passes null.
        /// </summary>
        private async void ProcessQueue(object? state)
        {
            try
            {
                // If specific chatId is provided, process only that chat's queue
                if (state is int specificChatId)
                {
                    await ProcessChatQueueAsync(specificChatId);
                }
                else
                {
                    await ProcessAllChatQueuesAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Error in ProcessQueue");
            }
        }

        /// <summary>
        /// Finds the distinct chats that have unpaused rows and drains them concurrently; each chat
        /// is still limited to one loop by its own guards.
        /// </summary>
        private async Task ProcessAllChatQueuesAsync()
        {
            var allMessages = await GetAllQueuedMessagesAsync();
            var chatIds = allMessages.Select(m => m.ChatId).Distinct().ToList();

            // Process each chat's queue concurrently
            var chatTasks = chatIds.Select(ProcessChatQueueAsync).ToArray();
            await Task.WhenAll(chatTasks);
        }

        private async Task ProcessChatQueueAsync(int chatId)
        {
            // GetOrAdd gives every caller for the same chat the same semaphore, even when the
            // first calls race.
            var semaphore = _chatProcessingSemaphores.GetOrAdd(chatId, _ => new SemaphoreSlim(1, 1));

            // Check if we're already processing this chat
            if (_chatProcessingActive.TryGetValue(chatId, out bool isActive) && isActive)
            {
                logger.LogDebug("Chat {ChatId} queue processing already active, skipping", chatId);
                return;
            }

            // Try to acquire the semaphore for this chat
            var acquired = await semaphore.WaitAsync(0);
            if (!acquired)
            {
                logger.LogDebug("Chat {ChatId} queue processing already in progress, skipping", chatId);
                return;
            }

            try
            {
                _chatProcessingActive[chatId] = true;

                // Get active messages for this specific chat
                var activeMessages = await GetActiveQueuedMessagesAsync(chatId);

                // Check if Claude Code is currently active for this chat
                if (claudeCodeInstanceManager.IsProcessing(chatId))
                {
                    logger.LogDebug("Claude Code is active for chat {ChatId}, skipping message processing", chatId);
                    return;
                }

                // Process messages for this specific chat
                foreach (var message in activeMessages)
                {
                    // Double-check Claude Code status before each message in case it became active during processing
                    if (claudeCodeInstanceManager.IsProcessing(message.ChatId))
                    {
                        logger.LogDebug("Claude Code became active for chat {ChatId}, stopping message processing", message.ChatId);
                        break;
                    }

                    await ProcessMessageAsync(message);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Error processing message queue for chat {ChatId}", chatId);
            }
            finally
            {
                // The finally clears the flag and releases the semaphore on every exit, including
                // the early busy return.
                _chatProcessingActive[chatId] = false;
                semaphore.Release();
            }
        }

        private async Task ProcessMessageAsync(MessageQueue queueItem)
        {
            try
            {
                logger.LogInformation("Processing queued message {QueueItemId} for chat {ChatId}",
                    queueItem.Id, queueItem.ChatId);

                // Extract the user message text from the Content (UserInputMessageContent)
                var userMessageText = queueItem.Content?.GetType() == typeof(UserInputMessageContent)
                    ? ((UserInputMessageContent)queueItem.Content).Text
                    : "Queued message";

                // Get the chat to retrieve its session ID
                var chat = await ExecuteWithScopeAsync((_, chatService) =>
                {
                    // ChatService.GetChatById runs synchronously and is wrapped in a completed
                    // task to fit the helper; a missing chat leads to a null session id.
                    return Task.FromResult(chatService.GetChatById(queueItem.ChatId));
                });

                var sessionId = chat?.SessionId;

                // Remove from queue BEFORE sending to Claude Code to prevent duplicates if restart occurs
                logger.LogInformation("Removing queued message {QueueItemId} from queue BEFORE sending to Claude Code", queueItem.Id);
                // If the later send fails, the message is not put back; the catch only broadcasts
                // an error. If another caller already deleted the row, the removal returns quietly
                // and the send still goes ahead.
                await RemoveQueuedMessageAsync(queueItem.Id);
                logger.LogInformation("Queued message {QueueItemId} removed from queue BEFORE sending to Claude Code", queueItem.Id);

                // Update queue count immediately
                var newQueueCount = await GetQueuedMessageCountAsync(queueItem.ChatId);
                OnQueueStatusChanged?.Invoke(queueItem.ChatId, newQueueCount);
                await eventBroadcastService.BroadcastQueueStatusUpdateAsync(queueItem.ChatId, newQueueCount, false);

                // Broadcast updated queued messages list immediately after removal
                var queuedMessages = await GetQueuedMessagesAsync(queueItem.ChatId);
                await eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, queuedMessages);

                // Send message to Claude Code
                await claudeCodeInstanceManager.SendMessageAsync(queueItem.ChatId, userMessageText, sessionId, !string.IsNullOrEmpty(queueItem.Model) ? queueItem.Model : null);

                logger.LogInformation("Completed processing queued message {QueueItemId} for chat {ChatId}",
                    queueItem.Id, queueItem.ChatId);
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Failed to process queued message {QueueItemId}", queueItem.Id);

                // Broadcast error
                await eventBroadcastService.BroadcastErrorUpdateAsync(queueItem.ChatId, $"Failed to send message to Claude Code: {ex.Message}");
            }
        }
        /// <summary>
        /// Only the change to not-processing triggers work; the three background tasks run
        /// independently, and their exceptions are logged inside each method.
        /// </summary>
        private void OnClaudeProcessingStateChanged(int chatId, bool isProcessing)
        {
            if (!isProcessing)
            {
                // Claude Code finished processing, check if there are more messages to process after a delay
                logger.LogInformation("Claude Code instance for chat {ChatId} finished processing, triggering queue processing after 2 seconds", chatId);
                _ = Task.Run(async () =>
                {
                    await SendRecentStatsUpdate();
                });
                _ = Task.Run(async () =>
                {
                    await PushChatAnalyticsToClickHouse(chatId);
                });
                _ = Task.Run(async () =>
                {
                    // After the 2000 ms delay, the chat id is passed as an int state so
                    // ProcessQueue drains only that chat.
                    await Task.Delay(2000);
                    ProcessQueue(chatId); // Process queue for the specific chat that just finished
                });
            }
        }
        private async Task SendRecentStatsUpdate()
        {
            try
            {
                // A dedicated scope resolves the chat service and the SignalR hub context for this
                // one broadcast.
                using var scope = serviceScopeFactory.CreateScope();
                var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
                var svelteChatHub = scope.ServiceProvider.GetRequiredService<IHubContext<SvelteChatHub>>();

                // Get recent stats
                var statsData = chatService.GetRecentStats();

                // Create a structured event for recent stats update
                var statsEvent = new
                {
                    type = "recentStatsUpdate",
                    timestamp = DateTime.UtcNow,
                    data = statsData
                };

                // Send the stats update to clients via multiple channels for compatibility
                await svelteChatHub.Clients.All.SendAsync("recentStatsUpdate", statsEvent);
                // The same payload goes to every client under two event names.
                await svelteChatHub.Clients.All.SendAsync("structuredEvent", statsEvent);  // For Svelte frontend compatibility

                logger.LogInformation("Recent stats update sent successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send recent stats update");
            }
        }

        private async Task PushChatAnalyticsToClickHouse(int chatId)
        {
            var now = DateTime.UtcNow;
            // Pushes for one chat are at least 10 seconds apart: after a push at t=0 s, an idle
            // event at t=7 s is skipped and one at t=11 s pushes again.
            if (_clickHousePushedChats.TryGetValue(chatId, out var lastPush))
            {
                if ((now - lastPush).TotalSeconds < 10)
                {
                    logger.LogDebug("Skipping duplicate ClickHouse push for chat {ChatId} (last pushed {Seconds}s ago)",
                        chatId, (now - lastPush).TotalSeconds);
                    return;
                }
            }
            // The time is recorded before the push is attempted, so a failed push also blocks
            // retries for 10 seconds.
            _clickHousePushedChats[chatId] = now;

            try
            {
                await ExecuteWithScopeAsync(async (context, chatService) =>
                {
                    var chat = chatService.GetChatById(chatId);
                    // A chat that no longer exists is not pushed, and its timestamp stays
                    // recorded.
                    if (chat == null) return;
                    var projectName = projectSettingsService.GetProjectName();
                    await clickHouseAnalytics.PushChatAsync(projectName, chat);
                });
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown, so the queue drain scheduled
                // from the same event is unaffected.
                logger.LogWarning(ex, "Failed to push chat {ChatId} analytics to ClickHouse", chatId);
            }
        }

        // Public methods for monitoring and management
        public async Task<int> GetTotalQueuedMessagesAsync()
        {
            // Counts unpaused rows across all chats; ContinueWith reads Result only after the
            // query task has completed.
            return await GetAllQueuedMessagesAsync().ContinueWith(t => t.Result.Count);
        }

        public async Task<Dictionary<int, int>> GetQueueStatusByChatAsync()
        {
            var allMessages = await GetAllQueuedMessagesAsync();
            // Groups unpaused rows by chat, so a chat whose rows are all paused is absent from the
            // dictionary rather than mapped to 0.
            return allMessages.GroupBy(m => m.ChatId)
                             .ToDictionary(g => g.Key, g => g.Count());
        }
    }
}
