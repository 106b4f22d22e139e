/*
 * Keeps per-message token counts and chat-level running totals in step, and builds the chat lists
 * shown to clients. A token update loads the stored message and its chat, prices both the new and
 * the previously stored counts through the pricing service, and adds only the differences to the
 * chat totals. After saving, it sends broadcasts on background tasks. A separate recount path
 * zeroes a chat's totals and rebuilds them from its messages. The listing methods project chat
 * rows into ChatListItem objects, and a second grouped query supplies sub-agent counts per parent;
 * every public method that reaches the database opens its own context through CreateContext inside
 * a using block on the returned scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using Code.Data;
using Code.Data.NHibernate;
using Code.Models;
using Code.Models.SignalR;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Code.Services;

/// <summary>
/// Service responsible for managing chat operations and data persistence.
/// Handles chat history, message storage, cost tracking, and chat listing.
/// </summary>
public partial class ChatService
{
    /// <summary>
    /// Updates message token counts and recalculates chat totals.
    /// Thread-safe method that updates both message and chat entity tokens.
    /// </summary>
    /// <param name="message">ChatMessage with updated token counts</param>
    /// <param name="chatId">Chat ID to update</param>
    public void UpdateMessageTokens(ChatMessage message, int chatId)
    {
        // Each call works on a fresh context, so entities loaded here are not shared with other
        // calls.
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The stored row is looked up by the incoming message's Id so its old counts can be
            // read before they are overwritten; if it is missing, nothing changes and nothing is
            // broadcast.
            var dbMessage = context.ChatMessages.FirstOrDefault(m => m.Id == message.Id);
            if (dbMessage == null)
            {
                _logger.LogWarning("UpdateMessageTokens: Message {MessageId} not found in database", message.Id);
                return;
            }

            // The chat comes from the chatId argument, not from the message; its Environment
            // selects the pricing used for both the new and the old breakdowns.
            var dbChat = context.Chats.FirstOrDefault(c => c.Id == chatId);
            if (dbChat == null)
            {
                _logger.LogWarning("UpdateMessageTokens: Chat {ChatId} not found in database", chatId);
                return;
            }

            // The caller's message object also gets its Cost replaced with the recomputed total,
            // so the caller sees the same cost that is stored.
            var costBreakdown = CalculateCostBreakdownFromTokens(
                message.InputTokens,
                message.OutputTokens,
                message.CacheWriteTokens,
                message.CacheReadTokens,
                dbChat.Environment);
            message.Cost = costBreakdown.TotalCost;

            // The old values are captured before the assignments below overwrite dbMessage. The
            // old per-type costs are recomputed from the old counts under the same environment,
            // while the old total cost is the stored Cost.
            var oldInputTokens = dbMessage.InputTokens;
            var oldOutputTokens = dbMessage.OutputTokens;
            var oldCacheWriteTokens = dbMessage.CacheWriteTokens;
            var oldCacheReadTokens = dbMessage.CacheReadTokens;
            var oldCost = dbMessage.Cost;
            var oldBreakdown = CalculateCostBreakdownFromTokens(
                oldInputTokens,
                oldOutputTokens,
                oldCacheWriteTokens,
                oldCacheReadTokens,
                dbChat.Environment);

            dbMessage.InputTokens = message.InputTokens;
            dbMessage.OutputTokens = message.OutputTokens;
            dbMessage.CacheWriteTokens = message.CacheWriteTokens;
            dbMessage.CacheReadTokens = message.CacheReadTokens;
            dbMessage.Cost = message.Cost;

            // Update chat's cumulative totals
            dbChat.TotalInputTokens += message.InputTokens - oldInputTokens;
            // Only the difference is added, which lets one message be updated many times: stored
            // input 100 and new input 150 add 50, and a second call with 150 adds 0. A smaller new
            // count gives a negative difference and lowers the total.
            dbChat.TotalOutputTokens += message.OutputTokens - oldOutputTokens;
            dbChat.TotalCacheWriteTokens += message.CacheWriteTokens - oldCacheWriteTokens;
            dbChat.TotalCacheReadTokens += message.CacheReadTokens - oldCacheReadTokens;
            // TotalCost moves by the stored old Cost, and the four per-type totals below move by
            // the recomputed old breakdown.
            dbChat.TotalCost += message.Cost - oldCost;
            dbChat.TotalInputCost += costBreakdown.InputCost - oldBreakdown.InputCost;
            dbChat.TotalOutputCost += costBreakdown.OutputCost - oldBreakdown.OutputCost;
            dbChat.TotalCacheWriteCost += costBreakdown.CacheWriteCost - oldBreakdown.CacheWriteCost;
            dbChat.TotalCacheReadCost += costBreakdown.CacheReadCost - oldBreakdown.CacheReadCost;

            // Saving comes before any broadcast, so listeners are notified only after the new
            // counts are persisted.
            context.SaveChanges();

            // These tasks are not awaited, so the method returns before any broadcast finishes. A
            // failure is only logged, and the order between the broadcasts is not fixed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastMessageUpdateAsync(chatId, dbMessage);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error broadcasting message update after token update for chat {ChatId}", chatId);
                }
            });

            // The totals payload also carries TotalProcessingTimeMs, which this method leaves
            // unchanged, so clients receive a complete set of totals.
            _ = Task.Run(async () =>
            {
                try
                {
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
                    _logger.LogError(ex, "Error broadcasting totals update after token update for chat {ChatId}", chatId);
                }
            });

            // A change in a sub-agent chat is also pushed to its parent: UpdateAgenticStats runs
            // for the parent id, and its result is broadcast together with the parent's sub-agent
            // count.
            if (dbChat.ParentChatId.HasValue)
            {
                // The id is copied into a local so the lambda captures a plain int instead of
                // reading dbChat when the task runs.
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
        }
    }

    /// <summary>
    /// Extracts token usage from raw JSON message content.
    /// </summary>
    /// <param name="rawJson">Raw JSON string from message requestJson or lastDeltaJson</param>
    /// <returns>Tuple of (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens)</returns>
    private (int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens) ExtractTokenUsageFromRawJson(string rawJson)
    {
        try
        {
            // Invalid JSON, or a null rawJson, throws here and ends in the catch below, which
            // yields all zeros.
            var jsonDoc = JsonSerializer.Deserialize<JsonElement>(rawJson);

            // Try message.usage first (assistant messages)
            if (jsonDoc.TryGetProperty("message", out var messageElement))
            {
                // When a "message" property exists, root-level usage is never checked, so a
                // message object without usage falls through to the zero result.
                if (messageElement.TryGetProperty("usage", out var usageElement))
                {
                    // The usage object is re-read as UsageInfoContent, and each absent count
                    // becomes 0 through the null-coalescing fallback.
                    var usage = JsonSerializer.Deserialize<UsageInfoContent>(usageElement.GetRawText());
                    return (
                        usage?.InputTokens ?? 0,
                        usage?.OutputTokens ?? 0,
                        usage?.CacheWriteTokens ?? 0,
                        usage?.CacheReadTokens ?? 0
                    );
                }
            }
            // Fallback: Try root-level usage (result messages)
            else if (jsonDoc.TryGetProperty("usage", out var rootUsageElement))
            {
                var usage = JsonSerializer.Deserialize<UsageInfoContent>(rootUsageElement.GetRawText());
                return (
                    usage?.InputTokens ?? 0,
                    usage?.OutputTokens ?? 0,
                    usage?.CacheWriteTokens ?? 0,
                    usage?.CacheReadTokens ?? 0
                );
            }
        }
        catch (Exception ex)
        {
            // Errors are logged as warnings and not rethrown, so the callers always get a tuple.
            _logger.LogWarning(ex, "Failed to extract token usage from raw JSON in ChatService");
        }

        // All zeros stands both for "no usage present" and for "parsing failed"; callers cannot
        // tell the two apart.
        return (0, 0, 0, 0);
    }

    /// <summary>
    /// Extracts message ID from raw JSON message data.
    /// </summary>
    /// <param name="rawJson">Raw JSON string from message data</param>
    /// <returns>Message ID or null if not found</returns>
    private string? ExtractMessageIdFromRawJson(string rawJson)
    {
        try
        {
            var jsonDoc = JsonSerializer.Deserialize<JsonElement>(rawJson);

            // Try message.id (wrapped format)
            if (jsonDoc.TryGetProperty("message", out var messageElement) &&
                messageElement.TryGetProperty("id", out var idElement))
            {
                // GetString returns null for a JSON null and throws for a non-string id such as a
                // number; that exception is swallowed below, which also gives null.
                return idElement.GetString();
            }
        }
        catch
        {
            // Ignore parsing errors
        }

        // Only the wrapped message.id shape is recognised; an id at the root level is not read.
        return null;
    }

    /// <summary>
    /// Calculates cost breakdown from usage info using current pricing constants.
    /// </summary>
    /// <param name="usage">Usage info with token counts</param>
    /// <param name="environmentName">Optional environment name for custom pricing</param>
    /// <returns>Cost breakdown with per-token-type costs</returns>
    private CostBreakdown CalculateCostBreakdownFromUsage(UsageInfoContent? usage, string? environmentName = null)
    {
        // A null usage returns default(CostBreakdown) without calling the pricing service.
        if (usage == null)
        {
            return default;
        }

        // Each null count is priced as zero; for example, InputTokens null and OutputTokens 20 are
        // priced as (0, 20, 0, 0).
        return _pricingService.CalculateCostBreakdown(
            usage.InputTokens ?? 0,
            usage.OutputTokens ?? 0,
            usage.CacheWriteTokens ?? 0,
            usage.CacheReadTokens ?? 0,
            environmentName);
    }

    /// <summary>
    /// Calculates cost breakdown from token counts using current pricing constants.
    /// </summary>
    /// <param name="inputTokens">Input token count</param>
    /// <param name="outputTokens">Output token count</param>
    /// <param name="cacheWriteTokens">Cache write token count</param>
    /// <param name="cacheReadTokens">Cache read token count</param>
    /// <param name="environmentName">Optional environment name for custom pricing</param>
    /// <returns>Cost breakdown with per-token-type costs</returns>
    private CostBreakdown CalculateCostBreakdownFromTokens(int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens, string? environmentName = null)
    {
        // Both the delta update and the full recount price through this single call, so the same
        // counts under the same environment give the same breakdown in both paths.
        return _pricingService.CalculateCostBreakdown(inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens, environmentName);
    }

    /// <summary>
    /// Recalculates all totals for a chat based on its messages.
    /// Used for migration purposes to reset and recalculate totals from actual message data.
    /// </summary>
    /// <param name="chat">Chat to recalculate totals for</param>
    private void RecalculateChatTotals(Code.Data.Chat chat)
    {
        // Only the passed entity is mutated, and nothing is saved here; the caller must persist
        // the chat, and chat.Messages must be loadable for the loop to see any messages.
        _logger.LogInformation("Recalculating totals for chat {ChatId}", chat.Id);

        // Reset all totals
        chat.TotalInputTokens = 0;
        // Every derived total is zeroed before the loop, so running the recount twice gives the
        // same result instead of doubling.
        chat.TotalOutputTokens = 0;
        chat.TotalCacheWriteTokens = 0;
        chat.TotalCacheReadTokens = 0;
        chat.TotalCost = 0;
        chat.TotalInputCost = 0;
        chat.TotalOutputCost = 0;
        chat.TotalCacheWriteCost = 0;
        chat.TotalCacheReadCost = 0;
        chat.TotalProcessingTimeMs = 0;
        // Prompts and MessageCount are rebuilt below from the message list, so they are reset
        // along with the sums.
        chat.Prompts = 0;
        chat.MessageCount = 0;
        // Commits are not derived from messages; the recorded count is kept

        // Calculate totals from actual messages
        foreach (var message in chat.Messages)
        {
            // Token counts and TotalCost are added for every message, whatever its cost.
            chat.TotalInputTokens += message.InputTokens;
            chat.TotalOutputTokens += message.OutputTokens;
            chat.TotalCacheWriteTokens += message.CacheWriteTokens;
            chat.TotalCacheReadTokens += message.CacheReadTokens;
            chat.TotalCost += message.Cost;

            // Calculate cost breakdown from tokens if available
            if (message.Cost > 0)
            {
                // Per-type costs are added only when Cost is above zero and at least one count is
                // non-zero. A message with Cost 0.5 and no tokens raises TotalCost by 0.5 but adds
                // nothing to the per-type totals.
                if (message.InputTokens > 0 || message.OutputTokens > 0 || message.CacheWriteTokens > 0 || message.CacheReadTokens > 0)
                {
                    var costBreakdown = CalculateCostBreakdownFromTokens(
                        message.InputTokens,
                        message.OutputTokens,
                        message.CacheWriteTokens,
                        message.CacheReadTokens,
                        chat.Environment);
                    chat.TotalInputCost += costBreakdown.InputCost;
                    chat.TotalOutputCost += costBreakdown.OutputCost;
                    chat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                    chat.TotalCacheReadCost += costBreakdown.CacheReadCost;
                }
            }

            // Processing time is summed for every message, including those without cost or tokens.
            chat.TotalProcessingTimeMs += message.ProcessingTimeMs;

            // Only user-role messages of type userInput count as prompts; any other user-role
            // message is left out of Prompts.
            if (message.Role == "user" && message.MessageType == "userInput")
            {
                chat.Prompts++;
            }
        }

        // MessageCount becomes the full number of messages in the chat, including those with zero
        // tokens.
        chat.MessageCount = chat.Messages.Count;

        // The log line records every rebuilt total, so a recount can be compared with the stored
        // values from before.
        _logger.LogInformation(
            "Recalculated totals for chat {ChatId}: Input={Input}, Output={Output}, CacheWrite={CacheWrite}, CacheRead={CacheRead}, Cost={Cost}, InputCost={InputCost}, OutputCost={OutputCost}, CacheWriteCost={CacheWriteCost}, CacheReadCost={CacheReadCost}, Time={Time}ms, Prompts={Prompts}, MessageCount={MsgCount}",
            chat.Id,
            chat.TotalInputTokens,
            chat.TotalOutputTokens,
            chat.TotalCacheWriteTokens,
            chat.TotalCacheReadTokens,
            chat.TotalCost,
            chat.TotalInputCost,
            chat.TotalOutputCost,
            chat.TotalCacheWriteCost,
            chat.TotalCacheReadCost,
            chat.TotalProcessingTimeMs,
            chat.Prompts,
            chat.MessageCount);
    }

    /// <summary>
    /// Retrieves all top-level chats, most recently updated first, with their sub-agent counts.
    /// </summary>
    /// <returns>List of chat list items</returns>
    public List<ChatListItem> GetChatList()
    {
        // The stopwatch covers both queries and the projection, and the elapsed time is logged
        // just before returning.
        var stopwatch = Stopwatch.StartNew();

        var (context, scope) = CreateContext();
        using (scope)
        {
            // Only chats without a parent are listed, newest UpdatedAt first.
            var chats = context.Chats
                .Where(c => c.ParentChat == null)
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();

            // The ids of the listed chats limit the following count query to children of these
            // chats.
            var chatIds = chats.Select(c => c.Id).ToList();
            // A single grouped query counts the children of every listed chat, instead of running
            // one query per chat; a chat without children has no dictionary entry.
            var subagentCountsByParent = context.ChatsNoCache
                .Where(c => c.ParentChat != null && chatIds.Contains(c.ParentChat.Id))
                .GroupBy(c => c.ParentChat!.Id)
                .Select(g => new { ParentId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.ParentId, x => x.Count);

            var result = new List<ChatListItem>(chats.Count);
            foreach (var c in chats)
            {
                // Messages is set to null so list items carry no message bodies; a chat missing
                // from the dictionary gets a SubAgentCount of 0.
                result.Add(new ChatListItem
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
                    Messages = null,
                    ParentChatId = c.ParentChatId,
                    AgentId = c.AgentId,
                    AgentDescription = c.AgentDescription,
                    SubAgentCount = subagentCountsByParent.GetValueOrDefault(c.Id, 0),
                    AgenticInputTokens = c.AgenticInputTokens,
                    AgenticOutputTokens = c.AgenticOutputTokens,
                    AgenticCacheWriteTokens = c.AgenticCacheWriteTokens,
                    AgenticCacheReadTokens = c.AgenticCacheReadTokens,
                    AgenticTotalCost = c.AgenticTotalCost,
                    AgenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
                    AgenticMessageCount = c.AgenticMessageCount
                });
            }
            stopwatch.Stop();
            // The log gives the number of returned top-level chats and the time the whole method
            // took.
            _logger.LogInformation("Retrieved {ChatCount} chats from database in {ElapsedMs}ms", result.Count, stopwatch.ElapsedMilliseconds);
            return result;
        }
    }

    /// <summary>
    /// Gets the most recently active chat (by UpdatedAt timestamp).
    /// Uses a single optimized DB query instead of fetching all chats.
    /// </summary>
    /// <returns>The latest chat as ChatListItem, or null if no chats exist</returns>
    public ChatListItem? GetLatestChat()
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Unlike GetChatList, no parent filter is applied here, so the newest chat of any kind
            // is returned, and SubAgentCount is not filled in.
            var latestChat = context.Chats
                .OrderByDescending(c => c.UpdatedAt)
                .FirstOrDefault();

            // An empty table gives null rather than an empty item.
            if (latestChat == null)
                return null;

            return new ChatListItem
            {
                Id = latestChat.Id,
                SessionId = latestChat.SessionId ?? string.Empty,
                Title = latestChat.Title,
                Environment = latestChat.Environment,
                CreatedAt = latestChat.CreatedAt,
                UpdatedAt = latestChat.UpdatedAt,
                TotalCost = latestChat.TotalCost,
                TotalInputTokens = latestChat.TotalInputTokens,
                TotalOutputTokens = latestChat.TotalOutputTokens,
                TotalCacheWriteTokens = latestChat.TotalCacheWriteTokens,
                TotalCacheReadTokens = latestChat.TotalCacheReadTokens,
                TotalProcessingTimeMs = latestChat.TotalProcessingTimeMs,
                Prompts = latestChat.Prompts,
                MessageCount = latestChat.MessageCount,
                Commits = latestChat.Commits,
                ParentChatId = latestChat.ParentChatId,
                AgentId = latestChat.AgentId,
                AgentDescription = latestChat.AgentDescription,
                AgenticInputTokens = latestChat.AgenticInputTokens,
                AgenticOutputTokens = latestChat.AgenticOutputTokens,
                AgenticCacheWriteTokens = latestChat.AgenticCacheWriteTokens,
                AgenticCacheReadTokens = latestChat.AgenticCacheReadTokens,
                AgenticTotalCost = latestChat.AgenticTotalCost,
                AgenticTotalProcessingTimeMs = latestChat.AgenticTotalProcessingTimeMs,
                AgenticMessageCount = latestChat.AgenticMessageCount
            };
        }
    }

    /// <summary>
    /// Gets chat updates since a given timestamp, including partial data for streaming-like behavior.
    /// </summary>
    /// <param name="since">Timestamp to get updates since</param>
    /// <returns>List of chat updates with partial data</returns>
    public (List<ChatListItem> chats, List<int> deletedChatIds) GetChatUpdates(DateTime since)
    {
        var stopwatch = Stopwatch.StartNew();

        var (context, scope) = CreateContext();
        using (scope)
        {
            // The comparison is strictly greater than since, so a chat whose UpdatedAt equals
            // since is left out. Sub-agent chats are included because there is no parent filter.
            var chats = context.ChatsNoCache
                .Where(c => c.UpdatedAt > since)
                .OrderByDescending(c => c.UpdatedAt)
                .ToList();

            var chatIds = chats.Select(c => c.Id).ToList();
            // The same grouped count as in GetChatList, limited to the chats that changed in this
            // window.
            var subagentCountsByParent = context.ChatsNoCache
                .Where(c => c.ParentChat != null && chatIds.Contains(c.ParentChat.Id))
                .GroupBy(c => c.ParentChat!.Id)
                .Select(g => new { ParentId = g.Key, Count = g.Count() })
                .ToDictionary(x => x.ParentId, x => x.Count);

            var result = new List<ChatListItem>(chats.Count);
            foreach (var c in chats)
            {
                result.Add(new ChatListItem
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
                    Messages = null,
                    ParentChatId = c.ParentChatId,
                    AgentId = c.AgentId,
                    AgentDescription = c.AgentDescription,
                    SubAgentCount = subagentCountsByParent.GetValueOrDefault(c.Id, 0),
                    AgenticInputTokens = c.AgenticInputTokens,
                    AgenticOutputTokens = c.AgenticOutputTokens,
                    AgenticCacheWriteTokens = c.AgenticCacheWriteTokens,
                    AgenticCacheReadTokens = c.AgenticCacheReadTokens,
                    AgenticTotalCost = c.AgenticTotalCost,
                    AgenticTotalProcessingTimeMs = c.AgenticTotalProcessingTimeMs,
                    AgenticMessageCount = c.AgenticMessageCount
                });
            }

            stopwatch.Stop();
            // since is logged with the count, which makes a poll window visible in the logs.
            _logger.LogInformation("Retrieved {ChatCount} chat updates since {Since} in {ElapsedMs}ms", result.Count, since, stopwatch.ElapsedMilliseconds);
            return (result, new List<int>());
        }
    }

    /// <summary>
    /// Updates the JSON session ID for a chat.
    /// </summary>
    /// <param name="chatId">Chat ID to update</param>
    /// <param name="sessionId">New session ID</param>
    public void UpdateChatSessionId(int chatId, string sessionId)
    {
        // Validate session ID to prevent artificial/invalid session IDs from being saved
        if (string.IsNullOrEmpty(sessionId) ||
            sessionId == "null" ||
            sessionId == "undefined" ||
            sessionId.Trim().Length < 3)
        {
            // "", "null", "undefined", "ab" and "  ab " are rejected, while "abc" is accepted.
            // Only the length check uses the trimmed value; the untrimmed string is what gets
            // stored.
            _logger.LogWarning("Rejecting invalid or artificial session ID in UpdateChatSessionId: {SessionId}", sessionId);
            return;
        }

        var (context, scope) = CreateContext();
        using (scope)
        {
            // An unknown chat id is logged and ignored, with no exception.
            var chat = context.Chats.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                _logger.LogWarning("Chat {ChatId} not found for session ID update", chatId);
                return;
            }

            chat.SessionId = sessionId;
            // Bumping UpdatedAt lets GetChatUpdates pick this chat up on its next call with an
            // earlier since.
            chat.UpdatedAt = DateTime.UtcNow;

            context.Update(chat);
            context.SaveChanges();
        }
    }

    /// <summary>
    /// Increments the commit counter for a chat.
    /// </summary>
    /// <param name="chatId">Chat ID to increment commits for</param>
    public void IncrementCommits(int chatId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // A missing chat returns silently, without logging or broadcasting.
            var chat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            if (chat == null)
            {
                return;
            }

            // The count is read, incremented in memory and saved back, so two calls at the same
            // time can both start from the same value.
            chat.Commits++;
            // UpdatedAt is bumped here as well, so the new commit count reaches clients through
            // GetChatUpdates.
            chat.UpdatedAt = DateTime.UtcNow;

            context.Update(chat);
            context.SaveChanges();

            _logger.LogInformation("Incremented commits for chat {ChatId} to {Commits}", chatId, chat.Commits);

            // The broadcast runs first and the analytics push second; if the broadcast throws, the
            // push is skipped, and both failures are logged with the same message.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The lambda reads the chat entity captured from this call, so the pushed
                    // commit count is the value that was just saved.
                    await _eventBroadcastService.BroadcastCommitsUpdateAsync(chatId, chat.Commits);
                    var projectName = _projectSettingsService.GetProjectName();
                    await _clickHouseAnalytics.PushChatAsync(projectName, chat);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to broadcast commits update for chat {ChatId}", chatId);
                }
            });
        }
    }

    /// <summary>
    /// Gets a specific message by ID from ChatMessages table.
    /// </summary>
    /// <param name="messageId">Message ID</param>
    /// <returns>ChatMessage entity or null if not found</returns>
    public ChatMessage? GetMessageById(int messageId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Fetch loads the related Chat in the same query, so m.Chat is populated on the
            // returned message without a later lazy load; an unknown id gives null.
            return context.ChatMessages
                .Fetch(m => m.Chat)
                .FirstOrDefault(m => m.Id == messageId);
        }
    }
}
