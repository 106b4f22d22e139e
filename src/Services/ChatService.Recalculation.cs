/*
 * Runs two background maintenance jobs over the chat database, plus a title helper.
 * RecalculateAllStats walks every chat in batches of 100. For each chat it deletes output messages
 * that have neither text nor thinking, re-reads token counts from each message's raw JSON, zeroes
 * duplicate usage and rebuilds the chat's totals. ReassignCommits takes the commits returned by
 * the git service, inserts any that have no database row, and points each commit at the chat whose
 * message raw text contains its hash. Both jobs return at once, open a fresh context and
 * transaction per batch, and report their counts and any error through the broadcast service and
 * an optional callback.
 */
using Code.Data;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Code.Services;

public partial class ChatService
{
    /// <summary>
    /// Used in the finally blocks of both jobs, so a broadcast goes out whether the job succeeded,
    /// failed or returned early.
    /// </summary>
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<ChatService> _logger;

    /// <summary>
    /// Starts the recalculation on the thread pool and returns immediately. Because the task is
    /// discarded, callers learn the outcome only through the broadcast and onCompleted. Both
    /// receive the processed chat count, the duplicate tokens removed and the error message, which
    /// is null on success. The number of deleted messages is logged but passed to neither.
    /// </summary>
    public void RecalculateAllStats(Action<int, int, string>? onCompleted = null)
    {
        _ = Task.Run(async () =>
        {
            // The counters are declared outside the try so the finally block still reports partial
            // progress when a later batch throws.
            string? error = null;
            int chatsFixed = 0;
            int tokensRemoved = 0;
            int messagesDeleted = 0;
            try
            {
                // This first scope is used only to read the chat ids and is disposed before any
                // batch starts, so each batch below works in its own context.
                var (ctx, scope) = CreateContext();
                List<int> chatIds;
                using (scope)
                    chatIds = await ctx.ChatsNoCache.Select(c => c.Id).ToListAsync();

                int totalChats = chatIds.Count;
                _logger.LogInformation("Stats recalculation started for {Total} chats", totalChats);

                // With 250 chats the batches start at 0, 100 and 200, and the last one takes the
                // remaining 50 ids.
                const int batchSize = 100;
                for (int batchStart = 0; batchStart < chatIds.Count; batchStart += batchSize)
                {
                    var batchIds = chatIds.Skip(batchStart).Take(batchSize).ToList();
                    // A new context and transaction per batch keeps each unit of work to at most
                    // 100 chats. Each batch is saved and committed before the next one opens.
                    var (context, scope2) = CreateContext();
                    using var _ = scope2;
                    using (var transaction = context.Session.BeginTransaction())
                    {
                        foreach (int chatId in batchIds)
                        {
                            // An exception here is logged and ends work on this chat only. The
                            // loop moves on, and the batch is still saved and committed.
                            try
                            {
                                var chat = await context.ChatsNoCache.FirstOrDefaultAsync(c => c.Id == chatId);
                                // A chat deleted since the ids were read is skipped and not
                                // counted.
                                if (chat == null)
                                {
                                    continue;
                                }
                                var messages = await context.ChatMessagesNoCache
                                    .Where(m => m.ChatId == chat.Id)
                                    .ToListAsync();
                                // Ordering by Id gives the sequence that the duplicate pass relies
                                // on, since it compares each message with the one before it.
                                var ordered = messages.OrderBy(m => m.Id).ToList();

                                var orphanedOutputIds = new List<int>();
                                // An output counts as orphaned when it has neither text nor
                                // thinking. Content that is not AssistantMessageContent yields
                                // null here, and null is treated the same as empty, so such
                                // outputs are deleted too.
                                foreach (var msg in ordered)
                                {
                                    if (msg.MessageType != "output")
                                    {
                                        continue;
                                    }

                                    var assistantContent = msg.Content as AssistantMessageContent;
                                    if (!string.IsNullOrWhiteSpace(assistantContent?.Content))
                                    {
                                        continue;
                                    }

                                    if (string.IsNullOrWhiteSpace(assistantContent?.Thinking))
                                    {
                                        orphanedOutputIds.Add(msg.Id);
                                    }
                                }

                                // Each orphan is removed through the context, so the delete is
                                // written by the batch's SaveChangesAsync. messagesDeleted counts
                                // every removed message across all chats.
                                foreach (int orphanId in orphanedOutputIds)
                                {
                                    var orphan = ordered.FirstOrDefault(m => m.Id == orphanId);
                                    if (orphan != null)
                                    {
                                        context.Remove(orphan);
                                        messagesDeleted++;
                                    }
                                }

                                // Orphans are also dropped from the in-memory list, which keeps
                                // them out of token extraction, the duplicate pass and the totals,
                                // MessageCount included.
                                ordered = ordered.Where(m => !orphanedOutputIds.Contains(m.Id)).ToList();

                                if (orphanedOutputIds.Count > 0)
                                {
                                    _logger.LogInformation(
                                        "Chat {ChatId}: deleted {Count} orphaned output messages",
                                        chatId, orphanedOutputIds.Count);
                                }

                                // User inputs are forced to zero usage and zero cost. Every other
                                // message has its four token counts re-read from Raw. Cost is
                                // priced with the chat's Environment only when at least one count
                                // is positive; otherwise it is zero.
                                foreach (var msg in ordered)
                                {
                                    if (msg.MessageType == "userInput")
                                    {
                                        msg.InputTokens = 0;
                                        msg.OutputTokens = 0;
                                        msg.CacheWriteTokens = 0;
                                        msg.CacheReadTokens = 0;
                                        msg.Cost = 0;
                                        continue;
                                    }

                                    var (inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens) = ExtractTokenUsageFromRawJson(msg.Raw);
                                    msg.InputTokens = inputTokens;
                                    msg.OutputTokens = outputTokens;
                                    msg.CacheWriteTokens = cacheWriteTokens;
                                    msg.CacheReadTokens = cacheReadTokens;

                                    if (inputTokens > 0 || outputTokens > 0 || cacheWriteTokens > 0 || cacheReadTokens > 0)
                                    {
                                        var costBreakdown = CalculateCostBreakdownFromTokens(
                                            inputTokens, outputTokens, cacheWriteTokens, cacheReadTokens, chat.Environment);
                                        msg.Cost = costBreakdown.TotalCost;
                                    }
                                    else
                                    {
                                        msg.Cost = 0;
                                    }
                                }

                                // Messages that carry a message id in their raw JSON are zeroed
                                // when that id was already seen earlier in the same chat. Messages
                                // without an id are zeroed when all four counts equal the previous
                                // message's. A user input, or a message with no input tokens,
                                // resets the previous values, so identical usage on either side of
                                // a new prompt is kept.
                                var seenMessageIds = new HashSet<string>();
                                int prevInput = -1;
                                int prevOutput = -1;
                                int prevCacheWrite = -1;
                                int prevCacheRead = -1;
                                foreach (var msg in ordered)
                                {
                                    if (msg.MessageType == "userInput")
                                    {
                                        prevInput = -1;
                                        prevOutput = -1;
                                        prevCacheWrite = -1;
                                        prevCacheRead = -1;
                                        continue;
                                    }

                                    if (msg.InputTokens <= 0)
                                    {
                                        prevInput = -1;
                                        prevOutput = -1;
                                        prevCacheWrite = -1;
                                        prevCacheRead = -1;
                                        continue;
                                    }

                                    // Ids are tracked across the whole chat, not just between
                                    // neighbours. A message that has an id never goes through the
                                    // equal-counts comparison.
                                    var messageId = ExtractMessageIdFromRawJson(msg.Raw);
                                    if (messageId != null)
                                    {
                                        if (!seenMessageIds.Add(messageId))
                                        {
                                            // The removed amount is the sum of all four counts,
                                            // taken before they are zeroed.
                                            tokensRemoved += msg.InputTokens + msg.OutputTokens + msg.CacheWriteTokens + msg.CacheReadTokens;
                                            msg.InputTokens = 0;
                                            msg.OutputTokens = 0;
                                            msg.CacheWriteTokens = 0;
                                            msg.CacheReadTokens = 0;
                                            msg.Cost = 0;
                                        }
                                    }
                                    else if (msg.InputTokens == prevInput &&
                                             msg.OutputTokens == prevOutput &&
                                             msg.CacheWriteTokens == prevCacheWrite &&
                                             msg.CacheReadTokens == prevCacheRead)
                                    {
                                        // For example, two outputs in a row without ids, each with
                                        // counts 1200, 50, 0 and 300, leave the second one zeroed
                                        // and add 1550 to tokensRemoved.
                                        tokensRemoved += msg.InputTokens + msg.OutputTokens + msg.CacheWriteTokens + msg.CacheReadTokens;
                                        msg.InputTokens = 0;
                                        msg.OutputTokens = 0;
                                        msg.CacheWriteTokens = 0;
                                        msg.CacheReadTokens = 0;
                                        msg.Cost = 0;
                                    }

                                    // The previous values are taken after any zeroing, so a zeroed
                                    // duplicate leaves zeros as the values the next message is
                                    // compared against.
                                    prevInput = msg.InputTokens;
                                    prevOutput = msg.OutputTokens;
                                    prevCacheWrite = msg.CacheWriteTokens;
                                    prevCacheRead = msg.CacheReadTokens;
                                }

                                // Totals are rebuilt from zero rather than adjusted, so running
                                // the job again on unchanged data leaves them the same.
                                chat.TotalInputTokens = 0;
                                chat.TotalOutputTokens = 0;
                                chat.TotalCacheWriteTokens = 0;
                                chat.TotalCacheReadTokens = 0;
                                chat.TotalCost = 0;
                                chat.TotalInputCost = 0;
                                chat.TotalOutputCost = 0;
                                chat.TotalCacheWriteCost = 0;
                                chat.TotalCacheReadCost = 0;
                                chat.TotalProcessingTimeMs = 0;
                                chat.Prompts = 0;
                                chat.MessageCount = 0;

                                foreach (var msg in ordered)
                                {
                                    chat.TotalInputTokens += msg.InputTokens;
                                    chat.TotalOutputTokens += msg.OutputTokens;
                                    chat.TotalCacheWriteTokens += msg.CacheWriteTokens;
                                    chat.TotalCacheReadTokens += msg.CacheReadTokens;

                                    // TotalCost sums the stored per-message cost, while the four
                                    // cost components are priced again from the tokens. Messages
                                    // zeroed as duplicates have a cost of 0 and add nothing to
                                    // either.
                                    if (msg.Cost > 0)
                                    {
                                        chat.TotalCost += msg.Cost;

                                        if (msg.InputTokens > 0 || msg.OutputTokens > 0 ||
                                            msg.CacheWriteTokens > 0 || msg.CacheReadTokens > 0)
                                        {
                                            var breakdown = CalculateCostBreakdownFromTokens(
                                                msg.InputTokens, msg.OutputTokens,
                                                msg.CacheWriteTokens, msg.CacheReadTokens,
                                                chat.Environment);
                                            chat.TotalInputCost += breakdown.InputCost;
                                            chat.TotalOutputCost += breakdown.OutputCost;
                                            chat.TotalCacheWriteCost += breakdown.CacheWriteCost;
                                            chat.TotalCacheReadCost += breakdown.CacheReadCost;
                                        }
                                    }

                                    chat.TotalProcessingTimeMs += msg.ProcessingTimeMs;

                                    // Only user inputs with the user role count as prompts.
                                    if (msg.Role == "user" && msg.MessageType == "userInput")
                                    {
                                        chat.Prompts++;
                                    }
                                }

                                // MessageCount counts the remaining messages of every type, with
                                // orphans excluded.
                                chat.MessageCount = ordered.Count;
                                // Reached only when the whole chat went through without an
                                // exception.
                                chatsFixed++;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to recalculate stats for chat {ChatId}", chatId);
                            }
                        }

                        // Saving here writes the orphan deletions and every chat and message
                        // update of the batch together.
                        await context.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }

                    // Progress is capped at the total for the last, shorter batch. With 250 chats
                    // it reads 100 (40%), 200 (80%), then 250 (100%). With no chats the loop never
                    // runs, so the division never sees a zero total.
                    var processed = Math.Min(batchStart + batchSize, totalChats);
                    int percent = processed * 100 / totalChats;
                    _logger.LogInformation(
                        "Stats recalculation progress: {Processed}/{Total} chats ({Percent}%)",
                        processed, totalChats, percent);
                }

                _logger.LogInformation(
                    "Stats recalculation complete: {Chats} chats fixed, {Tokens} duplicate tokens removed, {Messages} orphaned messages deleted",
                    chatsFixed, tokensRemoved, messagesDeleted);
            }
            catch (Exception ex)
            {
                // Only the message text reaches the broadcast and callback; the full exception
                // goes to the log.
                error = ex.Message;
                _logger.LogError(ex, "Stats recalculation failed");
            }
            finally
            {
                // Runs on success, failure and early return alike. Any exception thrown by the
                // callback is swallowed so it does not escape the background task.
                await _eventBroadcastService.BroadcastStatsRecalculatedAsync(chatsFixed, tokensRemoved, error);
                try
                {
                    onCompleted?.Invoke(chatsFixed, tokensRemoved, error);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Like RecalculateAllStats, this runs in the background and returns at once. repo is passed to
    /// the git service to narrow the commits, and null is logged as all. The callback receives
    /// chatsChecked, commitsReassigned, titlesUpdated and the error message.
    /// </summary>
    public void ReassignCommits(string? repo = null, Action<int, int, int, string?>? onCompleted = null)
    {
        _ = Task.Run(async () =>
        {
            string? error = null;
            int chatsChecked = 0;
            int commitsReassigned = 0;
            int titlesUpdated = 0;
            try
            {
                _logger.LogInformation("Commit reassignment started" + (repo is not null ? $" (repo: {repo})" : ""));
                _logger.LogDebug("=== REASSIGN starting - repo={Repo}", repo ?? "all");

                // The context is discarded; the scope is held only around the git service call and
                // disposed before batching starts.
                var (_, gitScope) = CreateContext();
                List<GitCommit> gitCommits;
                using (gitScope)
                    gitCommits = await _gitService.GetCommitsByCharacteristicWhereNotIntegratedAsync(repo);

                // Returning here still runs the finally block, so callers receive zero counts and
                // a null error.
                if (gitCommits.Count == 0)
                {
                    _logger.LogDebug("=== REASSIGN no git commits found - repo={Repo}", repo ?? "all");
                    _logger.LogInformation("Commit reassignment: no commits found");
                    return;
                }

                // Repeated hashes are reduced to their first occurrence. Without this, the
                // ToDictionary below would throw on a repeated key.
                gitCommits = gitCommits.DistinctBy(c => c.Hash).ToList();
                _logger.LogDebug("=== REASSIGN {Count} git commits found (after dedup) - first: {Hash} ({Date})", gitCommits.Count, gitCommits[0].Hash[..8], gitCommits[0].Date);

                var gitCommitMap = gitCommits.ToDictionary(c => c.Hash, c => c);
                const int batchSize = 100;

                for (int batchStart = 0; batchStart < gitCommits.Count; batchStart += batchSize)
                {
                    var batch = gitCommits.Skip(batchStart).Take(batchSize).ToList();
                    _logger.LogDebug("=== REASSIGN processing batch - {Count} commits", batch.Count);
                    var batchHashes = batch.Select(c => c.Hash).ToList();

                    var (context, scope) = CreateContext();
                    using var _ = scope;
                    using var transaction = context.Session.BeginTransaction();

                    // Keying by Hash assumes one database row per hash; a repeated hash throws and
                    // ends the whole job through the outer catch.
                    var dbBatchCommits = await context.Commits.Where(c => batchHashes.Contains(c.Hash)).ToListAsync();
                    var commitsByHash = dbBatchCommits.ToDictionary(c => c.Hash);

                    // Git commits with no database row are inserted first. They are marked
                    // integrated, attached to no chat or agent, and given the repository URL from
                    // the shared git sync settings. After saving, the batch is reloaded so every
                    // git commit in it has a row to update below.
                    var missingInDb = batch.Where(c => !commitsByHash.ContainsKey(c.Hash)).ToList();
                    if (missingInDb.Count > 0)
                    {
                        var repoUrl = _sharedSettingsService.Get().GitRepoSync.Url;
                        var missingCommits = missingInDb.Select(c => new Commit
                        {
                            Hash = c.Hash,
                            ChatId = null,
                            AgentId = null,
                            AgentName = null,
                            MessageId = null,
                            Repo = repoUrl,
                            Title = c.Title,
                            CreatedAt = c.Date,
                            Characteristic = Characteristicfy(c.Hash),
                            Integrated = true
                        }).ToList();
                        missingCommits.ForEach(context.Add);
                        await context.SaveChangesAsync();
                        dbBatchCommits = await context.Commits.Where(c => batchHashes.Contains(c.Hash)).ToListAsync();
                        commitsByHash = dbBatchCommits.ToDictionary(c => c.Hash);
                    }

                    _logger.LogDebug("=== REASSIGN loaded {Count} commits from db for batch", dbBatchCommits.Count);

                    var hashList = dbBatchCommits.Select(c => c.Hash).ToList();
                    // Finds messages whose raw text contains any hash of the batch; the condition
                    // is evaluated by the query provider.
                    var matchingMessages = await context.ChatMessages
                        .Where(m => hashList.Any(h => m.Raw.Contains(h)))
                        .ToListAsync();
                    // Each hash maps to the first message in the loaded list whose raw text
                    // contains it. Hashes with no match are left out, and those commits keep their
                    // current chat.
                    var hashToMessage = hashList
                        .Select(h => (Hash: h, Message: matchingMessages.FirstOrDefault(m => m.Raw != null && m.Raw.Contains(h))))
                        .Where(x => x.Message != null)
                        .ToDictionary(x => x.Hash, x => x.Message!);
                    var hashToChatIdFromMsg = hashToMessage.ToDictionary(x => x.Key, x => (int?)x.Value.ChatId);

                    var hashToAgentInfo = hashToMessage.ToDictionary(x => x.Key, x => new { x.Value.AgentId, x.Value.AgentName });
                    _logger.LogDebug("=== REASSIGN found {Count} hash->chat mappings from messages", hashToChatIdFromMsg.Count);

                    foreach (var commit in dbBatchCommits)
                    {
                        // Every batch hash came from the git list, so this lookup supplies the git
                        // title and date for the database row.
                        if (!gitCommitMap.TryGetValue(commit.Hash, out var gitCommit))
                        {
                            continue;
                        }

                        _logger.LogDebug("=== REASSIGN processing commit {Hash} - currentChatId={ChatId}, hashToChatIdFromMsg.ContainsKey={Exists}", commit.Hash[..8], commit.ChatId, hashToChatIdFromMsg.ContainsKey(commit.Hash));

                        // Titles are compared after dropping one trailing "...", so "Fix
                        // parser..." and "Fix parser" count as equal and are left alone. Any other
                        // difference stores the git title as it is, suffix included.
                        const string titleSuffix = "...";
                        var commitTitle = commit.Title?.EndsWith(titleSuffix) == true ? commit.Title[..^titleSuffix.Length] : commit.Title;
                        var gitTitle = gitCommit.Title?.EndsWith(titleSuffix) == true ? gitCommit.Title[..^titleSuffix.Length] : gitCommit.Title;
                        if (!string.Equals(commitTitle, gitTitle, StringComparison.Ordinal))
                        {
                            commit.Title = gitCommit.Title;
                            titlesUpdated++;
                        }

                        int? chatIdFromMsg = hashToChatIdFromMsg.GetValueOrDefault(commit.Hash);
                        // A commit moves only when a message names its hash and points at a
                        // different chat. Its date is then reset to the git date and its agent
                        // fields are copied from that message. The title update above applies
                        // either way.
                        if (chatIdFromMsg != null)
                        {
                            if (commit.ChatId != chatIdFromMsg)
                            {
                                _logger.LogDebug("=== REASSIGN updating commit {Hash} from chatId={OldId} to chatId={NewId}", commit.Hash[..8], commit.ChatId, chatIdFromMsg);
                                commit.ChatId = chatIdFromMsg.Value;
                                commit.CreatedAt = gitCommit.Date;
                                if (hashToAgentInfo.TryGetValue(commit.Hash, out var agentInfo))
                                {
                                    commit.AgentId = agentInfo.AgentId;
                                    commit.AgentName = agentInfo.AgentName;
                                }

                                _logger.LogDebug("=== REASSIGN set agent for commit {Hash}: agentId={AgentId}, agentName={AgentName}", commit.Hash[..8], commit.AgentId, commit.AgentName);
                                commitsReassigned++;
                                _logger.LogDebug("=== REASSIGN mapping: {Hash} -> chatId {ChatId}", commit.Hash[..8], chatIdFromMsg);
                            }
                            else
                            {
                                _logger.LogDebug("=== REASSIGN commit {Hash} already has correct chatId={ChatId}", commit.Hash[..8], commit.ChatId);
                            }
                        }
                    }

                    // Each batch is committed before the next starts, so earlier batches stay in
                    // place if a later one throws.
                    await context.SaveChangesAsync();
                    await transaction.CommitAsync();
                    _logger.LogDebug("=== REASSIGN batch committed - {Total} commits reassigned into {Chats} chats so far", commitsReassigned, chatsChecked);
                }

                _logger.LogInformation("Commit reassignment complete: {Commits} commits reassigned in {Chats} chats, {Updated} git titles updated",
                    commitsReassigned, chatsChecked, titlesUpdated);
                _logger.LogDebug("=== REASSIGN complete - totalReassigned={Reassigned}, chatsChecked={Checked}, titlesUpdated={Updated}",
                    commitsReassigned, chatsChecked, titlesUpdated);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Reassignment failed");
            }
            finally
            {
                await _eventBroadcastService.BroadcastCommitsReassignedAsync(chatsChecked, 0, commitsReassigned, error);
                try
                {
                    onCompleted?.Invoke(chatsChecked, commitsReassigned, titlesUpdated, error);
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Empty or whitespace titles become the translated "untitled". Otherwise, runs of whitespace,
    /// line breaks included, collapse to one space and the ends are trimmed. Anything over 50
    /// characters keeps its first 47 and gains "...", so a 60-character title comes back as exactly
    /// 50.
    /// </summary>
    private static string FormatTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "untitled".Translate();
        }

        string formatted = Regex.Replace(title, @"\s+", " ").Trim();
        return formatted.Length <= 50 ? formatted : formatted[..47] + "...";
    }
}
