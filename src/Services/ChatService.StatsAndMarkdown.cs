/*
 * Builds reporting output from stored chats: summed usage and cost totals over a time window, a
 * Markdown transcript written to disk for one chat, and a repair pass over saved cost fields.
 * GetRecentStats wraps GetStatsForPeriod with a fixed five-hour window. SaveChatAsMarkdown loads
 * the chat through GetChatWithMessages and writes it under the same folder that
 * GetChatMarkdownPath points at. BackfillCostBreakdownsAsync runs two passes in order, and the
 * second checks totals that the first has already brought into line. Each database method opens
 * its own scope through CreateContext.
 */
using System.Text;
using Code.Data.NHibernate;
using Code.Data;
using Microsoft.Extensions.DependencyInjection;
using NHibernate.Linq;
using Microsoft.Extensions.Logging;

namespace Code.Services;

public partial class ChatService
{
    /// <summary>
    /// Get aggregated stats from all chats in the database for a given time period.
    /// </summary>
    /// <param name="startTime">Start of the time period (UTC)</param>
    /// <returns>Tuple of (PromptsCount, MessagesCount, TotalInputTokens, TotalOutputTokens, TotalCacheReadTokens, TotalCost, TotalProcessingTimeMs)</returns>
    public (long PromptsCount, long MessagesCount, long TotalInputTokens, long TotalOutputTokens, long TotalCacheReadTokens, decimal TotalCost, long TotalProcessingTimeMs) GetStatsForPeriod(DateTime startTime)
    {
        // Each call opens its own service scope. The discard variable disposes the scope, and the
        // context with it, when the method returns.
        var (context, scope) = CreateContext();
        using var _ = scope;
        // Grouping on the constant 1 puts every matching chat into one group, so all sums come
        // back from a single query. Each column is cast to a nullable type before summing, so an
        // empty sum yields null, which becomes zero. The filter uses UpdatedAt, so a chat touched
        // inside the window contributes its whole lifetime totals, not just its recent activity.
        // TotalCost is converted to decimal for the sum.
        var result = context.Chats
            .Where(c => c.UpdatedAt >= startTime)
            .GroupBy(c => 1)
            .Select(g => new
            {
                PromptsCount = g.Sum(c => (long?)c.Prompts) ?? 0L,
                MessagesCount = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                TotalInputTokens = g.Sum(c => (long?)c.TotalInputTokens) ?? 0L,
                TotalOutputTokens = g.Sum(c => (long?)c.TotalOutputTokens) ?? 0L,
                TotalCacheReadTokens = g.Sum(c => (long?)c.TotalCacheReadTokens) ?? 0L,
                TotalCost = g.Sum(c => (decimal?)(decimal)c.TotalCost) ?? 0m,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L
            })
            .FirstOrDefault();

        // With no chat updated since startTime there is no group, so FirstOrDefault yields null
        // and the method reports all zeros.
        return result != null
            ? (result.PromptsCount, result.MessagesCount, result.TotalInputTokens, result.TotalOutputTokens, result.TotalCacheReadTokens, result.TotalCost, result.TotalProcessingTimeMs)
            : (0L, 0L, 0L, 0L, 0L, 0m, 0L);
    }

    /// <summary>
    /// Get aggregated stats from chats updated in the last 5 hours.
    /// </summary>
    public object GetRecentStats()
    {
        // The window is measured back from the current UTC time. This matches the UTC UpdatedAt
        // values that the write methods of this class set.
        var startTime = DateTime.UtcNow.AddHours(-5);
        var stats = GetStatsForPeriod(startTime);
        // The anonymous object exposes the tuple under camelCase names. Callers receive it as a
        // plain object, so renaming a property changes the shape they see.
        return new
        {
            promptsCount = stats.PromptsCount,
            messagesCount = stats.MessagesCount,
            totalInputTokens = stats.TotalInputTokens,
            totalOutputTokens = stats.TotalOutputTokens,
            totalCacheReadTokens = stats.TotalCacheReadTokens,
            totalCost = stats.TotalCost,
            totalProcessingTimeMs = stats.TotalProcessingTimeMs
        };
    }

    /// <summary>
    /// Writes the chat's messages, oldest first, to a Markdown file named after the chat ID under
    /// /chats and the project name, replacing any earlier export. A missing chat only logs a
    /// warning.
    /// </summary>
    public void SaveChatAsMarkdown(int chatId)
    {
        var chat = GetChatWithMessages(chatId);
        if (chat == null)
        {
            _logger.LogWarning("Chat {ChatId} not found for markdown export", chatId);
            return;
        }

        var projectName = _projectSettingsService.GetProjectName();
        var chatsDirectory = Path.Combine("/chats", projectName);

        // Ensure chats directory exists
        if (chatsDirectory.StartsWith('/'))
        {
            // Collapses any run of leading slashes to one, so a combined path such as //chats/x
            // becomes /chats/x.
            chatsDirectory = "/" + chatsDirectory.TrimStart('/');
        }
        // CreateDirectory runs only when the folder is missing, so the creation log appears only
        // on the first export into it.
        if (!Directory.Exists(chatsDirectory))
        {
            Directory.CreateDirectory(chatsDirectory);
            _logger.LogInformation("Created chats directory at {ChatsDirectory}", chatsDirectory);
        }

        var sb = new StringBuilder();

        if (chat.Messages != null)
        {
            // Sorting by CreatedAt gives transcript order whatever order the collection holds.
            foreach (var msg in chat.Messages.OrderBy(m => m.CreatedAt))
            {
                // Skip sessionInfo messages - they're just metadata
                if (msg.MessageType == "sessionInfo")
                    continue;

                // Skip toolUse messages - we'll show tool results instead
                if (msg.MessageType == "toolUse")
                    continue;

                // Write message header
                sb.AppendLine($"### {msg.Role} - {msg.MessageType}");
                sb.AppendLine();

                // Write content based on type
                if (msg.Content != null)
                {
                    // Only the content types handled below produce body text. Any other type, or
                    // an assistant message with empty text, leaves just the header and the
                    // separator.
                    switch (msg.Content)
                    {
                        case UserInputMessageContent userContent:
                            sb.AppendLine(userContent.Text);
                            sb.AppendLine();
                            break;

                        case AssistantMessageContent assistantContent when !string.IsNullOrEmpty(assistantContent.Content):
                            sb.AppendLine(assistantContent.Content);
                            sb.AppendLine();
                            break;

                        case ToolUseContent:
                        case SessionInfoContent:
                            // Skip these entirely in markdown output
                            break;

                        case ToolResultContent toolResult:
                            // This continue applies to the foreach loop, not to the switch. A
                            // hidden result therefore skips its body and the trailing separator,
                            // while the header already written above stays in the file.
                            if (toolResult.Hidden)
                                continue;
                            sb.AppendLine($"**Tool Result:** `{toolResult.ToolName}`");
                            if (toolResult.IsError)
                            {
                                sb.AppendLine("⚠️ **Error**");
                            }
                            if (!string.IsNullOrEmpty(toolResult.Content))
                            {
                                sb.AppendLine();
                                sb.AppendLine("```");
                                var content = toolResult.Content;
                                // Long results are cut to keep the file readable. A 6000-character
                                // result keeps its first 4970 characters plus the 16-character
                                // marker, 4986 in all, while one of exactly 5000 is written whole.
                                if (content.Length > 5000)
                                {
                                    content = content[..4970] + "\n... (truncated)";
                                }
                                sb.AppendLine(content);
                                sb.AppendLine("```");
                            }
                            sb.AppendLine();
                            break;

                        case ErrorContent errorContent:
                            sb.AppendLine($"**Error:** {errorContent.Message}");
                            sb.AppendLine();
                            break;

                        case PermissionRequestContent permissionContent:
                            sb.AppendLine($"**Permission Request:**");
                            sb.AppendLine($"- ID: {permissionContent.Id}");
                            sb.AppendLine($"- Tool: {permissionContent.Tool}");
                            if (!string.IsNullOrEmpty(permissionContent.Prompt))
                            {
                                sb.AppendLine($"- Prompt: {permissionContent.Prompt}");
                            }
                            sb.AppendLine();
                            break;
                    }
                }

                // Every message that reaches this point, hidden tool results excepted, ends with a
                // horizontal rule between blank lines.
                sb.AppendLine();
                sb.AppendLine("---");
                sb.AppendLine();
            }
        }

        // The file name is the numeric chat ID, normally the same path that GetChatMarkdownPath
        // builds from the same project name.
        var markdownPath = Path.Combine(chatsDirectory, $"{chatId}.md");
        File.WriteAllText(markdownPath, sb.ToString());
        _logger.LogInformation("Saved chat {ChatId} as markdown to {FilePath}", chatId, markdownPath);
    }

    /// <summary>
    /// Only builds the path. It does not check that the file exists or create the folder.
    /// </summary>
    public string GetChatMarkdownPath(int chatId)
    {
        var projectName = _projectSettingsService.GetProjectName();
        return Path.Combine("/chats", projectName, $"{chatId}.md");
    }

    /// <summary>
    /// Backfill cost breakdowns for chats that don't have them.
    /// Recalculates costs from stored token counts using current pricing.
    /// </summary>
    public async Task BackfillCostBreakdownsAsync()
    {
        var (context, scope) = CreateContext();
        using var _ = scope;
        // First: backfill chats that have TotalCost but no breakdown
        var chatsNeedingBackfill = (await context.ChatsNoCache
            .Where(c => c.TotalCost > 0)
            .ToListAsync())
            .Where(c => c.TotalInputCost == 0 && c.TotalOutputCost == 0)
            .ToList();

        // Only TotalCost > 0 is filtered in the database. The zero-breakdown test runs in memory
        // on the loaded list.
        if (chatsNeedingBackfill.Count > 0)
        {
            _logger.LogInformation("Backfilling cost breakdowns for {Count} chats...", chatsNeedingBackfill.Count);

            foreach (var chat in chatsNeedingBackfill)
            {
                // Only messages that carry token counts are loaded. A chat with none keeps its
                // TotalCost and zero breakdown, so it is selected again on every run.
                var messagesWithTokens = await context.ChatMessagesNoCache
                    .Where(m => m.ChatId == chat.Id && (m.InputTokens > 0 || m.OutputTokens > 0 || m.CacheWriteTokens > 0 || m.CacheReadTokens > 0))
                    .ToListAsync();

                if (messagesWithTokens.Count == 0)
                    continue;

                // The components are reset before summing, so the recalculated values replace what
                // was stored rather than adding to it.
                chat.TotalInputCost = 0;
                chat.TotalOutputCost = 0;
                chat.TotalCacheWriteCost = 0;
                chat.TotalCacheReadCost = 0;

                foreach (var msg in messagesWithTokens)
                {
                    // Every message is priced with the chat's Environment at current pricing, so
                    // the rebuilt total can differ from the TotalCost stored before.
                    var breakdown = CalculateCostBreakdownFromTokens(
                        msg.InputTokens, msg.OutputTokens,
                        msg.CacheWriteTokens, msg.CacheReadTokens,
                        chat.Environment);
                    chat.TotalInputCost += breakdown.InputCost;
                    chat.TotalOutputCost += breakdown.OutputCost;
                    chat.TotalCacheWriteCost += breakdown.CacheWriteCost;
                    chat.TotalCacheReadCost += breakdown.CacheReadCost;
                }

                // Sync TotalCost with the recalculated breakdown
                chat.TotalCost = chat.TotalInputCost + chat.TotalOutputCost + chat.TotalCacheWriteCost + chat.TotalCacheReadCost;
            }

            // One save commits every chat changed in the loop, because all of them were loaded
            // into this same context.
            await context.SaveChangesAsync();
            _logger.LogInformation("Backfilled cost breakdowns for {Count} chats", chatsNeedingBackfill.Count);
        }

        // Second: fix chats where TotalCost doesn't match sum of breakdown components
        var chatsWithMismatchedTotal = (await context.ChatsNoCache
            .Where(c => c.TotalInputCost > 0 || c.TotalOutputCost > 0)
            .ToListAsync())
            .Where(c => Math.Abs(c.TotalCost - (c.TotalInputCost + c.TotalOutputCost + c.TotalCacheWriteCost + c.TotalCacheReadCost)) > 0.000001)
            .ToList();

        // The 0.000001 tolerance ignores floating-point noise: components summing to 1.2300000001
        // against a TotalCost of 1.23 are left alone. Chats rebuilt in the first pass already
        // match and are not picked up here.
        if (chatsWithMismatchedTotal.Count > 0)
        {
            _logger.LogInformation("Syncing TotalCost for {Count} chats with mismatched totals...", chatsWithMismatchedTotal.Count);

            foreach (var chat in chatsWithMismatchedTotal)
            {
                chat.TotalCost = chat.TotalInputCost + chat.TotalOutputCost + chat.TotalCacheWriteCost + chat.TotalCacheReadCost;
            }

            await context.SaveChangesAsync();
            _logger.LogInformation("Synced TotalCost for {Count} chats", chatsWithMismatchedTotal.Count);
        }
    }
}
