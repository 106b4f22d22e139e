/*
 * Persists chats and their messages through a scoped database context and keeps each chat's
 * running totals of tokens, cost, processing time, prompts and messages in step as messages
 * arrive. AddMessageToChat is the main write path: it derives a title from the user's prompt,
 * prices the message, adds it to the chat totals and saves. It then pushes several live updates on
 * background tasks, one of which re-aggregates a parent chat's subagent totals through
 * UpdateAgenticStats. Each read method opens a fresh scope through CreateContext and returns
 * entities after that scope is disposed. Initialize recomputes the chats folder from the workspace
 * storage path and creates it if missing.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.DTOs;
using Code.Models;
using Code.Models.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Code.Services;

/// <summary>
/// Service for managing chat persistence and history
/// </summary>
public partial class ChatService
{
    private readonly GitService _gitService;
    private readonly IClickHouseAnalyticsService _clickHouseAnalytics;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WorkspaceService _workspaceService;
    private readonly ProjectSettingsService _projectSettingsService;
    private readonly PricingService _pricingService;
    /// <summary>
    /// Not readonly, because Initialize recomputes this path from the workspace storage path so
    /// that it follows a changed project folder.
    /// </summary>
    private string _chatsPath;

    public ChatService(WorkspaceService workspaceService, IServiceScopeFactory scopeFactory, ILogger<ChatService> logger, EventBroadcastService eventBroadcastService, ProjectSettingsService projectSettingsService, PricingService pricingService, GitService gitService, IClickHouseAnalyticsService clickHouseAnalytics)
    {
        _workspaceService = workspaceService;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _eventBroadcastService = eventBroadcastService;
        _projectSettingsService = projectSettingsService;
        _pricingService = pricingService;
        _gitService = gitService;
        _clickHouseAnalytics = clickHouseAnalytics;
        // Always store chats in the workspace storage path
        _chatsPath = Path.Combine(_workspaceService.GetStoragePath(), "chats");
    }

    /// <summary>
    /// Creates a new scope and returns CodeDbContext
    /// </summary>
    private (CodeDbContext context, IServiceScope scope) CreateContext()
    {
        // The caller owns the returned scope and must dispose it. The context is resolved from
        // that scope and is valid only while the scope lives.
        var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (context, scope);
    }

    /// <summary>
    /// Initializes the service. Database is the only storage method.
    /// </summary>
    public void Initialize()
    {
        // Update chats path in case project folder changed
        _chatsPath = Path.Combine(_workspaceService.GetStoragePath(), "chats");
        _logger.LogInformation("Initializing ChatService. Path: '{Path}'", _chatsPath);
        
        // Ensure chats directory exists (for safeguard storage if needed)
        if (!Directory.Exists(_chatsPath))
        {
            // The parent folder is created first when it is absent. The log lines are written only
            // when the CreateDirectory call returns true.
            var parentDir = Path.GetDirectoryName(_chatsPath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir) && parentDir.CreateDirectory())
            {
                _logger.LogInformation("Created parent directory: '{Path}'", parentDir);
            }
            
            if (_chatsPath.CreateDirectory())
            {
                _logger.LogInformation("Created chats directory: '{Path}'", _chatsPath);
            }
        }
        
        _logger.LogInformation("ChatService initialized successfully with database-only storage");
    }

    /// <summary>
    /// Gets a chat by ID from database
    /// </summary>
    public Chat? GetChatById(int id)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Returns null for an unknown ID, without logging.
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == id);
            if (chat == null)
            {
                return null;
            }
            
            _logger.LogInformation("GetChatById: Chat {Id} loaded from database", id);

            // Check if chat needs totals recalculation (missing token data)
            bool needsRecalculation = false;
            // A chat that has messages but zero tokens and cost is checked for messages that do
            // carry data. Totals are rebuilt only when such messages exist, so chats that truly
            // cost nothing cause no write.
            if (chat.MessageCount > 0 &&
                chat.TotalInputTokens == 0 &&
                chat.TotalOutputTokens == 0 &&
                chat.TotalCost == 0)
            {
                var hasMessagesWithData = context.ChatMessagesNoCache
                    .Where(m => m.ChatId == id)
                    .Any(m => m.InputTokens > 0 || m.OutputTokens > 0 || m.Cost > 0);

                if (hasMessagesWithData)
                {
                    needsRecalculation = true;
                    _logger.LogInformation("Chat {ChatId} has messages with token/cost data but zero totals - needs recalculation", id);
                }
            }

            // Recalculate chat totals if needed
            if (needsRecalculation)
            {
                // RecalculateChatTotals changes the loaded chat, and SaveChanges persists that
                // change before the scope closes. The returned chat carries the rebuilt totals.
                RecalculateChatTotals(chat);
                context.SaveChanges();
                _logger.LogInformation("Saved recalculated totals for chat {ChatId}", id);
            }

            return chat;
        }
    }

    /// <summary>
    /// Gets all subagent chats for a parent chat (where ParentChatId = parentChatId)
    /// Returns lightweight summary information
    /// </summary>
    public List<ChatListItem> GetSubagentChats(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Filters through the ParentChat reference and orders oldest first. The projection to
            // ChatListItem runs in memory after ToList.
            var subagentChats = context.ChatsNoCache
                .Where(c => c.ParentChat != null && c.ParentChat.Id == parentChatId)
                .OrderBy(c => c.CreatedAt)
                .ToList();

            // A null SessionId becomes an empty string. The per-category cost fields, plain and
            // agentic, are not copied to the list item.
            return subagentChats.Select(c => new ChatListItem
            {
                Id = c.Id,
                SessionId = c.SessionId ?? string.Empty,
                Title = c.Title,
                Environment = c.Environment,
                CreatedAt = c.CreatedAt,
                UpdatedAt = c.UpdatedAt,
                TotalCost = c.TotalCost,
                TotalInputTokens = c.TotalInputTokens,
                TotalOutputTokens = c.TotalOutputTokens,
                TotalCacheWriteTokens = c.TotalCacheWriteTokens,
                TotalCacheReadTokens = c.TotalCacheReadTokens,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs,
                Prompts = c.Prompts,
                MessageCount = c.MessageCount,
                Commits = c.Commits,
                ParentChatId = c.ParentChatId,
                AgentId = c.AgentId,
                AgentDescription = c.AgentDescription,
                AgenticInputTokens = c.AgenticInputTokens,
                AgenticOutputTokens = c.AgenticOutputTokens,
                AgenticCacheWriteTokens = c.AgenticCacheWriteTokens,
                AgenticCacheReadTokens = c.AgenticCacheReadTokens,
                AgenticTotalCost = c.AgenticTotalCost,
                AgenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
                AgenticMessageCount = c.AgenticMessageCount
            }).ToList();
        }
    }

    /// <summary>
    /// Gets the count of subagent chats for a parent chat
    /// </summary>
    public int GetSubagentCount(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The count is computed by the query itself, without loading the subagent rows.
            return context.ChatsNoCache
                .Count(c => c.ParentChat != null && c.ParentChat.Id == parentChatId);
        }
    }

    /// <summary>
    /// Updates agentic stats for a parent chat by aggregating all its subagents
    /// Returns the updated stats
    /// </summary>
    public AgenticStats UpdateAgenticStats(int parentChatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var parentChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == parentChatId);
            if (parentChat == null)
            {
                _logger.LogWarning("UpdateAgenticStats: Parent chat {ParentChatId} not found", parentChatId);
                // A missing parent yields an all-zero AgenticStats, and nothing is saved.
                return new AgenticStats();
            }

            // Get all subagent chats for this parent (where ParentChatId = parentChatId)
            var subagentChats = context.ChatsNoCache
                .Where(c => c.ParentChat != null && c.ParentChat.Id == parentChatId)
                .ToList();

            // Calculate aggregate totals from all subagents
            parentChat.AgenticInputTokens = 0;
            parentChat.AgenticOutputTokens = 0;
            parentChat.AgenticCacheWriteTokens = 0;
            parentChat.AgenticCacheReadTokens = 0;
            parentChat.AgenticTotalCost = 0;
            parentChat.AgenticTotalInputCost = 0;
            parentChat.AgenticTotalOutputCost = 0;
            parentChat.AgenticTotalCacheWriteCost = 0;
            parentChat.AgenticTotalCacheReadCost = 0;
            parentChat.AgenticTotalProcessingTimeMs = 0;
            parentChat.AgenticMessageCount = 0;

            // Every Agentic field is zeroed just above before summing, so each call recomputes the
            // totals rather than adding to them again. Only direct children are summed, using
            // their own Total fields; their Agentic fields are not included.
            foreach (var subagentChat in subagentChats)
            {
                parentChat.AgenticInputTokens += subagentChat.TotalInputTokens;
                parentChat.AgenticOutputTokens += subagentChat.TotalOutputTokens;
                parentChat.AgenticCacheWriteTokens += subagentChat.TotalCacheWriteTokens;
                parentChat.AgenticCacheReadTokens += subagentChat.TotalCacheReadTokens;
                parentChat.AgenticTotalCost += subagentChat.TotalCost;
                parentChat.AgenticTotalInputCost += subagentChat.TotalInputCost;
                parentChat.AgenticTotalOutputCost += subagentChat.TotalOutputCost;
                parentChat.AgenticTotalCacheWriteCost += subagentChat.TotalCacheWriteCost;
                parentChat.AgenticTotalCacheReadCost += subagentChat.TotalCacheReadCost;
                parentChat.AgenticTotalProcessingTimeMs += subagentChat.TotalProcessingTimeMs;
                parentChat.AgenticMessageCount += subagentChat.MessageCount;
            }

            // The per-category agentic costs are saved too, although the returned AgenticStats
            // carries only the token, total cost, time and message fields.
            context.SaveChanges();

            return new AgenticStats
            {
                TotalInputTokens = parentChat.AgenticInputTokens,
                TotalOutputTokens = parentChat.AgenticOutputTokens,
                TotalCacheWriteTokens = parentChat.AgenticCacheWriteTokens,
                TotalCacheReadTokens = parentChat.AgenticCacheReadTokens,
                TotalCost = parentChat.AgenticTotalCost,
                TotalProcessingTimeMs = parentChat.AgenticTotalProcessingTimeMs,
                TotalMessageCount = parentChat.AgenticMessageCount
            };
        }
    }

    /// <summary>
    /// Gets a chat with all its messages from database
    /// </summary>
    public Chat? GetChatWithMessages(int id)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Returns null for an unknown ID.
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == id);
            if (chat == null)
            {
                return null;
            }
            
            // Reading Messages.Count touches the collection while the scope is still open.
            // SaveChatAsMarkdown iterates Messages after this method returns.
            var messageCount = chat.Messages.Count;
            _logger.LogInformation("GetChatWithMessages: Chat {Id} loaded with {MessageCount} messages from database", id, messageCount);
            return chat;
        }
    }

    /// <summary>
    /// Checks if the recent user messages (last 10) contain content similar to the given text
    /// </summary>
    public bool HasSimilarContentInRecentMessages(int chatId, string contentToCheck, bool isWarning)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                return false;
            }

            // Picks the ten newest user prompts, filtered and sorted in memory over the chat's
            // Messages collection.
            var recentUserMessages = chat.Messages
                .Where(m => m.Role == "user" && m.MessageType == "userInput")
                .OrderByDescending(m => m.CreatedAt)
                .Take(10)
                .ToList();

            // Only the stored messages have the suffix and the wrapper stripped. contentToCheck is
            // only normalized, so it is compared as the bare text.
            var normalizedContentToCheck = NormalizeContentForComparison(contentToCheck);
            
            foreach (var message in recentUserMessages)
            {
                // User messages use UserInputMessageContent
                if (message.Content is UserInputMessageContent userContent)
                {
                    var messageContent = userContent.Text;
                    
                    // Strip warning suffix if present
                    if (isWarning)
                    {
                        // The warning suffix is removed only when isWarning is set, so a stored
                        // warning prompt compares equal to its text without the suffix.
                        messageContent = StripWarningSuffix(messageContent);
                    }
                    
                    // Strip build log wrapper if present
                    messageContent = StripBuildLogWrapper(messageContent);
                    
                    var normalizedMessageContent = NormalizeContentForComparison(messageContent);
                    
                    // Equality after normalization is required. For example, a stored build.log
                    // block holding "error A" matches a check text of "  error A  ", because both
                    // reduce to "error A".
                    if (normalizedMessageContent == normalizedContentToCheck)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Normalizes content for comparison by trimming and removing extra whitespace
    /// </summary>
    private static string NormalizeContentForComparison(string content)
    {
        // Null, empty or all-whitespace input normalizes to an empty string.
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }
        
        // Trim each line and then trim the entire content
        var lines = content.Split('\n')
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrEmpty(line))
            .ToList();
        
        // Lines are split on \n and trimmed, which also removes a trailing \r, and blank lines are
        // dropped. For example, "a", a CRLF, a blank CRLF line and then "  b " become "a" and "b"
        // joined by a single \n.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Strips the warning suffix from content
    /// </summary>
    private static string StripWarningSuffix(string text)
    {
        // The suffix is matched ordinally and ignoring case, so a text ending in two newlines
        // followed by "Fix Warnings, Don't Ignore Them" also loses it.
        const string warningSuffix = "\n\nfix warnings, don't ignore them";
        if (text.EndsWith(warningSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return text.Substring(0, text.Length - warningSuffix.Length);
        }
        return text;
    }

    /// <summary>
    /// Strips the ```build.log wrapper from content
    /// </summary>
    private static string StripBuildLogWrapper(string text)
    {
        // Check if it starts with ```build.log and ends with ```
        const string startPattern = "```build.log\n";
        const string endPattern = "\n```";
        
        // Both markers must be present, or the text is returned unchanged. With the 13-character
        // opening marker and the 4-character closing marker, a 20-character wrapped text yields
        // its middle 3 characters.
        if (text.StartsWith(startPattern) && text.EndsWith(endPattern))
        {
            // Extract the content between the patterns
            return text.Substring(startPattern.Length, text.Length - startPattern.Length - endPattern.Length);
        }
        
        return text;
    }

    /// <summary>
    /// Updates the environment for a chat
    /// </summary>
    public void UpdateChatEnvironment(int chatId, string environment)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat != null)
            {
                // UpdatedAt is bumped as well, which brings the chat into any GetStatsForPeriod
                // window that starts before now.
                chat.Environment = environment;
                chat.UpdatedAt = DateTime.UtcNow;
                context.Update(chat);
                context.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Creates a new chat and returns its ID
    /// </summary>
    public int CreateChat(Chat chat)
    {
        _logger.LogInformation("Creating new chat with session ID: {SessionId}, message count: {MessageCount}", 
            chat.SessionId ?? "null", chat.Messages?.Count ?? 0);
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            // A CreatedAt supplied by the caller is kept. Only the default value is replaced with
            // the current UTC time.
            chat.CreatedAt = chat.CreatedAt != default ? chat.CreatedAt : DateTime.UtcNow;
            chat.UpdatedAt = DateTime.UtcNow;
            // A chat created without a title gets the translated untitled label. AddMessageToChat
            // later replaces that label with text from the first prompt.
            chat.Title ??= "untitled".Translate();
            
            context.Add(chat);
            // chat.Id is read only after SaveChanges, by the log, the broadcast and the return
            // value.
            context.SaveChanges();
            
            _logger.LogInformation("Successfully created chat with database ID {ChatId}", chat.Id);
        
            // Send SignalR notification about new chat creation  
            _ = Task.Run(async () =>
            {
                // The notification runs on a thread-pool task that is not awaited. CreateChat
                // returns without waiting for it, and a failed broadcast is only logged.
                try
                {
                    await _eventBroadcastService.BroadcastChatCreatedAsync(chat.Id, chat.Title, chat.CreatedAt, chat.ParentChatId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error sending SignalR notification for chat creation");
                }
            });
            
            return chat.Id;
        }
    }

    /// <summary>
    /// Adds a message to an existing chat
    /// </summary>
    public void AddMessageToChat(ChatMessage message, int chatId)
    {
        _logger.LogInformation("Adding message to chat {ChatId}, type: {MessageType}", chatId, message.MessageType);

        var (context, scope) = CreateContext();

        using (scope)
        {
            // Unlike the read methods, an unknown chat here throws instead of returning quietly.
            var dbChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (dbChat == null)
            {
                // Throw exception instead of creating a new chat with potentially mismatched ID
                throw new InvalidOperationException($"Chat with ID {chatId} not found in database");
            }

            // The message is linked to the chat both by ID and by reference, and it is added to
            // the chat's Messages collection before the single SaveChanges below.
            message.ChatId = chatId;
            message.Chat = dbChat;
            dbChat.Messages.Add(message);

            dbChat.UpdatedAt = DateTime.UtcNow;

            if (message.Role == "user" && message.MessageType == "userInput")
            {
                // Update chat title from content
                string? userText = null;
                // The title text is taken from the typed content first, then from the Raw JSON at
                // message.content[0].text, then from the Text property of ContentJson. JSON that
                // fails to parse or lacks that path leaves userText null.
                if (message.Content is UserInputMessageContent userContent)
                {
                    userText = userContent.Text;
                }
                else if (!string.IsNullOrEmpty(message.Raw))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(message.Raw);
                        var root = document.RootElement;

                        var messageElement = root.GetProperty("message");
                        var contentElement = messageElement.GetProperty("content");
                        if (contentElement.ValueKind == JsonValueKind.Array && contentElement.GetArrayLength() > 0)
                        {
                            var firstContent = contentElement[0];
                            if (firstContent.TryGetProperty("text", out var textElement))
                            {
                                userText = textElement.GetString();
                            }
                        }
                    }
                    catch
                    {
                        // Handle parsing errors gracefully
                    }
                }
                else if (!string.IsNullOrEmpty(message.ContentJson))
                {
                    try
                    {
                        using var document = JsonDocument.Parse(message.ContentJson);
                        var root = document.RootElement;

                        if (root.TryGetProperty("Text", out var textElement))
                        {
                            userText = textElement.GetString();
                        }
                    }
                    catch
                    {
                        // Handle parsing errors gracefully
                    }
                }

                // When no text is found, the title falls back to the translated untitled label.
                string newTitle = !string.IsNullOrEmpty(userText) ? userText : "untitled".Translate();

                // Remove "start with loading preset:" prefix if present
                if (newTitle.StartsWith("start with loading ", StringComparison.OrdinalIgnoreCase))
                {
                    // A prompt that begins with "start with loading " loses its whole first line.
                    // If nothing remains, the untitled label is used.
                    var lines = newTitle.Split('\n');
                    if (lines.Length > 0)
                    {
                        newTitle = string.Join('\n', lines.Skip(1)).Trim();
                        // If after removing the first line, we're left with empty string, fall back to the untitled title
                        if (string.IsNullOrEmpty(newTitle))
                        {
                            newTitle = "untitled".Translate();
                        }
                    }
                }

                // Titles longer than 100 characters keep their first 97 characters plus "...", so
                // a 150-character prompt becomes exactly 100 characters.
                if (newTitle.Length > 100)
                {
                    newTitle = newTitle.Substring(0, 97) + "...";
                }

                // Check if the chat title needs updating
                var untitledText = "untitled".Translate();
                var wasTitleUpdated = false;
                // The title is replaced only while it is blank or still an untitled label, literal
                // or translated. So the first prompt names the chat, and later prompts leave the
                // name alone.
                if (string.IsNullOrWhiteSpace(dbChat.Title) || dbChat.Title == "untitled" || dbChat.Title == untitledText)
                {
                    dbChat.Title = newTitle;
                    wasTitleUpdated = true;
                    _logger.LogInformation("Updated chat {ChatId} title to: {Title}", chatId, dbChat.Title);
                };

                // Broadcast title update via SignalR if title was updated
                if (wasTitleUpdated)
                {
                    // Broadcast title update via SignalR asynchronously
                    _ = Task.Run(async () =>
                    {
                        // The title broadcast runs in the background. It is not awaited, and a
                        // failure is only logged.
                        try
                        {
                            await _eventBroadcastService.BroadcastChatUpdatedAsync(chatId, newTitle);
                            _logger.LogInformation("Successfully broadcast chat title update for chat {ChatId}: {Title}", chatId, newTitle);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error broadcasting chat title update for chat {ChatId}", chatId);
                        }
                    });
                }
            }

            // Update token usage, cost, and processing time
            var hasExistingTokenData = message.InputTokens > 0 || message.OutputTokens > 0 || 
                                      message.CacheWriteTokens > 0 || message.CacheReadTokens > 0;
            
            // Handle assistant messages using AssistantMessageContent
            if (message.Content is AssistantMessageContent assistantContent && 
                assistantContent.Usage != null && !hasExistingTokenData)
            {
                // Usage from assistant content is copied only when the message has no positive
                // token counts yet, so counts already on the message take precedence. Missing
                // usage fields count as zero.
                message.InputTokens = assistantContent.Usage.InputTokens ?? 0;
                message.OutputTokens = assistantContent.Usage.OutputTokens ?? 0;
                message.CacheWriteTokens = assistantContent.Usage.CacheWriteTokens ?? 0;
                message.CacheReadTokens = assistantContent.Usage.CacheReadTokens ?? 0;
                // The message is priced with the chat's Environment.
                var messageBreakdown = CalculateCostBreakdownFromUsage(assistantContent.Usage, dbChat.Environment);
                message.Cost = messageBreakdown.TotalCost;
            }
            // Calculate cost from token data
            else if (hasExistingTokenData)
            {
                // When the message already has token counts, its Cost is recomputed from them,
                // replacing any Cost that was passed in. With neither usage nor tokens, the
                // supplied Cost is used as it is.
                var calculatedBreakdown = CalculateCostBreakdownFromTokens(message.InputTokens, message.OutputTokens, 
                    message.CacheWriteTokens, message.CacheReadTokens, dbChat.Environment);
                message.Cost = calculatedBreakdown.TotalCost;
            }

            // Update chat totals
            dbChat.TotalInputTokens += message.InputTokens;
            // The totals grow by addition, so each message must be added once. Adding the same
            // message twice counts its tokens, cost and time twice.
            dbChat.TotalOutputTokens += message.OutputTokens;
            dbChat.TotalCacheWriteTokens += message.CacheWriteTokens;
            dbChat.TotalCacheReadTokens += message.CacheReadTokens;
            dbChat.TotalCost += message.Cost;
            
            // Update per-category cost totals
            if (message.Cost > 0)
            {
                // The per-category split is priced again from the token counts, and only when Cost
                // is positive. A cost that came in without token counts adds to TotalCost but not
                // to the components.
                var costBreakdown = CalculateCostBreakdownFromTokens(message.InputTokens, message.OutputTokens, 
                    message.CacheWriteTokens, message.CacheReadTokens, dbChat.Environment);
                dbChat.TotalInputCost += costBreakdown.InputCost;
                dbChat.TotalOutputCost += costBreakdown.OutputCost;
                dbChat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                dbChat.TotalCacheReadCost += costBreakdown.CacheReadCost;
            }
            
            dbChat.TotalProcessingTimeMs += message.ProcessingTimeMs;

            // Increment prompts counter for user messages
            if (message.Role == "user" && message.MessageType == "userInput")
            {
                // Prompts counts only user input messages, while MessageCount below counts every
                // message.
                dbChat.Prompts++;
            }

            // Increment message counter for all messages
            dbChat.MessageCount++;

            // Everything is saved before the background tasks start. The stats and agentic tasks
            // open their own scopes and query the database, so their results include this message.
            context.SaveChanges();

            // Broadcast message update via SignalR
            _ = Task.Run(async () =>
            {
                // The broadcast sends the message object itself, after the save.
                try
                {
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(chatId, message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update for chat {ChatId}", chatId);
                }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // The totals are read from dbChat as it was saved, after the scope has been
                    // disposed.
                    await _eventBroadcastService.BroadcastTotalsUpdateAsync(
                        chatId,
                        dbChat.TotalProcessingTimeMs,
                        dbChat.TotalCost,
                        dbChat.TotalInputTokens,
                        dbChat.TotalOutputTokens,
                        dbChat.TotalCacheWriteTokens,
                        dbChat.TotalCacheReadTokens);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting totals update for chat {ChatId}", chatId);
                }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // Each broadcast task stands alone. A failure in one is only logged and does
                    // not stop the others or the caller.
                    var promptsCount = GetPromptsCountLast5Hours();
                    await _eventBroadcastService.BroadcastPromptsCountUpdateAsync(promptsCount);
                    
                    // Get and broadcast recent stats (5 hours)
                    var (recentPrompts, recentMessages, recentInput, recentOutput, recentCacheRead, recentCost, recentTimeMs) = GetStatsForPeriod(DateTime.UtcNow.AddHours(-5));
                    var recentStatsDto = new StatsPeriodDto
                    {
                        PromptsCount = recentPrompts,
                        MessagesCount = recentMessages,
                        TotalInputTokens = recentInput,
                        TotalOutputTokens = recentOutput,
                        TotalCacheReadTokens = recentCacheRead,
                        TotalCost = recentCost,
                        TotalProcessingTimeMs = recentTimeMs
                    };
                    await _eventBroadcastService.BroadcastRecentStatsUpdateAsync(recentStatsDto);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting prompts count and stats updates");
                }
            });

            // After updating chat statistics, broadcast agentic stats update if this is a subagent
            if (dbChat.ParentChatId.HasValue)
            {
                // For a subagent chat, the parent's agentic totals are rebuilt from all of its
                // subagents and then sent together with the current subagent count.
                var parentChatId = dbChat.ParentChatId.Value;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var agenticStats = UpdateAgenticStats(parentChatId);
                        var subagentCount = GetSubagentCount(parentChatId);
                        await _eventBroadcastService.BroadcastSubagentStatsUpdateAsync(parentChatId, agenticStats, subagentCount);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error broadcasting agentic stats update for parent chat {ParentChatId}", parentChatId);
                    }
                });
            }

            // The logged message count reads the chat's collection, which includes the message
            // just added.
            _logger.LogInformation("Message added to chat {ChatId}, total messages: {MessageCount}, total processing time: {TotalTime}ms",
                chatId, dbChat.Messages.Count, dbChat.TotalProcessingTimeMs);
        }
    }

    /// <summary>
    /// Updates a message in the chat's message list and saves it
    /// </summary>
    public void UpdateMessage(ChatMessage message)
    {
        _logger.LogInformation("Updating message {MessageId} in chat {ChatId}", message.Id, message.ChatId);

        var (context, scope) = CreateContext();
        using (scope)
        {
            // The row is looked up by the message's ID. Only ContentJson and Raw are copied onto
            // it, and token and cost fields on the argument are ignored, so the chat totals stay
            // as they were.
            var dbMessage = context.ChatMessages.FirstOrDefault(m => m.Id == message.Id);
            if (dbMessage == null)
            {
                _logger.LogWarning("Message {MessageId} not found in database", message.Id);
                return;
            }

            // Update the message properties
            dbMessage.ContentJson = message.ContentJson;
            dbMessage.Raw = message.Raw;

            context.SaveChanges();
            _logger.LogInformation("Message {MessageId} updated successfully", message.Id);

            _ = Task.Run(async () =>
            {
                try
                {
                    // The broadcast sends the stored entity with its updated fields, not the
                    // argument.
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(message.ChatId, dbMessage);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update for chat {ChatId}", message.ChatId);
                }
            });
        }
    }
}
