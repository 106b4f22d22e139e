/*
 * Provides data operations on chats and messages: message lookup, chat update and deletion, card
 * retrieval, and usage counts. Each method gets a new context and scope pair from CreateContext
 * and disposes the scope before it returns, so no context is shared between calls. Deletion saves
 * first, then starts a deleted-chat broadcast on a background task whose failures are only logged.
 * The two statistics methods aggregate message rows over UTC time windows.
 */
using Code.Data;
using Microsoft.Extensions.Logging;
using System.Linq;
using NHibernate.Linq;

namespace Code.Services;

public partial class ChatService
{
    /// <summary>
    /// Finds a message by identifier with all related data eagerly loaded (thread-safe with NHibernate)
    /// </summary>
    public ChatMessage? FindMessageByIdentifier(string identifier)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // First, try to find by SessionId with eager loading
            var message = context.ChatMessages
                .Fetch(m => m.Chat)
                .FirstOrDefault(m => m.SessionId == identifier);

            // Returning here gives SessionId priority, so an identifier like "42" that matches
            // some SessionId returns that message even if another message has Id 42.
            if (message != null)
            {
                return message;
            }

            // If not found by SessionId, try by ID with eager loading
            if (int.TryParse(identifier, out var messageId))
            {
                // This lookup runs only when the identifier parses as an int, so a non-numeric
                // identifier with no SessionId match falls through to null.
                message = context.ChatMessages
                    .Fetch(m => m.Chat)
                    .FirstOrDefault(m => m.Id == messageId);
                return message;
            }

            return null;
        }
    }

    /// <summary>
    /// Updates a chat (thread-safe)
    /// </summary>
    public void UpdateChat(Chat chat)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // The timestamp is set on the caller's object before it is attached, so the caller's
            // instance also carries the new UpdatedAt.
            chat.UpdatedAt = DateTime.UtcNow;
            context.Update(chat);
            context.SaveChanges();
        }
    }

    /// <summary>
    /// Deletes a chat by ID
    /// </summary>
    public void DeleteChat(int chatId)
    {
        _logger.LogInformation("Deleting chat {ChatId}", chatId);
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Load fresh copy for deletion
            var freshChat = context.ChatsNoCache.FirstOrDefault(c => c.Id == chatId);
            // A missing chat is logged and the method returns without throwing, and no deletion
            // event is broadcast.
            if (freshChat == null)
            {
                _logger.LogWarning("Chat {ChatId} not found for deletion", chatId);
                return;
            }
            
            context.Remove(freshChat);
            context.SaveChanges();
            
            _logger.LogInformation("Successfully deleted chat {ChatId}", chatId);

            // Broadcast chat deleted event
            _ = Task.Run(async () =>
            {
                // The task is discarded and never awaited, so DeleteChat returns before the
                // broadcast completes and any exception would go unobserved without this catch.
                try
                {
                    await _eventBroadcastService.BroadcastChatDeletedAsync(chatId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error sending SignalR notification for chat deletion");
                }
            });
        }
    }

    /// <summary>
    /// Gets a Kanban card by ID (thread-safe)
    /// </summary>
    public async Task<KanbanCard?> GetKanbanCardById(int cardId)
    {
        var (context, scope) = CreateContext();
        using (scope)
        {
            // FindAsync yields null when no card has this key, and the log then shows HasCard as
            // false.
            var card = await context.FindAsync<KanbanCard>(cardId);
            _logger.LogInformation("Retrieved Kanban card {CardId}: {HasCard}", cardId, card != null);
            return card;
        }
    }

    /// <summary>
    /// Gets the count of prompts sent in the last 5 hours
    /// </summary>
    public int GetPromptsCountLast5Hours()
    {
        // The cutoff is inclusive because of the >= below, so at 14:00 UTC messages from 09:00 UTC
        // onward are counted.
        var fiveHoursAgo = DateTime.UtcNow.AddHours(-5);
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            var count = context.ChatMessages
                .Where(m => m.Role == "user" 
                    && m.MessageType == "userInput" 
                    && m.CreatedAt >= fiveHoursAgo)
                .Count();
                
            return count;
        }
    }
    
    /// <summary>
    /// Gets daily statistics: messages count, input/output tokens, and cost
    /// </summary>
    public (long PromptsCount, long MessagesCount, long InputTokens, long OutputTokens, long CacheReadTokens, decimal Cost) GetDailyStats()
    {
        // Dropping the time part sets the window start to 00:00 UTC of the current day.
        var todayStart = DateTime.UtcNow.Date;
        
        var (context, scope) = CreateContext();
        using (scope)
        {
            // Grouping on the constant 1 puts every matching row into one group, so all aggregates
            // come back from a single query; the nullable casts with ?? 0 turn an empty sum into
            // zero.
            var stats = context.ChatMessages
                .Where(m => m.CreatedAt >= todayStart)
                .GroupBy(m => 1)
                .Select(g => new
                {
                    PromptsCount = (long)g.Count(m => m.Role == "user" && m.MessageType == "userInput"),
                    MessagesCount = (long)g.Count(),
                    TotalInputTokens = g.Sum(m => (long?)m.InputTokens) ?? 0,
                    TotalOutputTokens = g.Sum(m => (long?)m.OutputTokens) ?? 0,
                    TotalCacheReadTokens = g.Sum(m => (long?)m.CacheReadTokens) ?? 0,
                    TotalCost = g.Sum(m => (decimal?)m.Cost) ?? 0
                })
                .FirstOrDefault();
                
            // With no messages today the query has no group and FirstOrDefault returns null; the
            // fallback uses the same property names and types, so both share one anonymous type.
            var result = stats ?? new { PromptsCount = 0L, MessagesCount = 0L, TotalInputTokens = 0L, TotalOutputTokens = 0L, TotalCacheReadTokens = 0L, TotalCost = 0m };
            
            _logger.LogInformation(
                "Retrieved daily stats: prompts={Prompts}, messages={Messages}, inputTokens={Input}, outputTokens={Output}, cacheTokens={Cache}, cost={Cost}",
                result.PromptsCount,
                result.MessagesCount,
                result.TotalInputTokens,
                result.TotalOutputTokens,
                result.TotalCacheReadTokens,
                result.TotalCost);
                
            return (result.PromptsCount, result.MessagesCount, result.TotalInputTokens, result.TotalOutputTokens, result.TotalCacheReadTokens, result.TotalCost);
        }
    }
}
