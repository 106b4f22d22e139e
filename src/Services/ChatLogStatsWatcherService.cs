/*
 * Polls a Claude project folder for main-session JSONL logs and fills in token counts and cost on
 * stored chat messages that still have none. ExecuteAsync retries folder detection every 5
 * seconds, then calls ScanFiles on a 500 ms PeriodicTimer. ScanFiles picks the files whose write
 * time has moved on and passes each to ProcessChatLog. ProcessChatLog collects usage from the
 * first assistant line of each loop and matches it to messages whose Raw text contains that line's
 * uuid. It then saves, updates the chat totals and broadcasts the changes. Ticks run one after
 * another, so _knownFiles is never touched by two scans at once.
 */
using System.Text.Json;

namespace Code.Services;

/// <summary>
/// Polls the Chat History folder for main session JSONL files (once per 500ms). Takes the first assistant
/// message per loop, extracts token counts from it, and updates the DB with token stats for messages
/// that have none yet.
/// </summary>
public class ChatLogStatsWatcherService : BackgroundService
{
    private readonly SubagentImportService _importService;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly PricingService _pricingService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ChatLogStatsWatcherService> _logger;

    private string? _watchPath;
    /// <summary>
    /// Maps a file name (not its full path) to the LastWriteTimeUtc recorded after a successful
    /// pass, so a file is processed again only once its write time moves past that value.
    /// </summary>
    private readonly Dictionary<string, DateTime> _knownFiles = [];

    public ChatLogStatsWatcherService(
        SubagentImportService importService,
        EventBroadcastService eventBroadcastService,
        PricingService pricingService,
        IServiceScopeFactory scopeFactory,
        ILogger<ChatLogStatsWatcherService> logger)
    {
        _importService = importService;
        _eventBroadcastService = eventBroadcastService;
        _pricingService = pricingService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait for project folder detection with retry
        while (!stoppingToken.IsCancellationRequested)
        {
            // DetectProjectFolder may return null or a path that does not exist yet, so the loop
            // waits until both checks pass or cancellation stops it.
            _watchPath = _importService.DetectProjectFolder();
            if (_watchPath != null && Directory.Exists(_watchPath))
            {
                break;
            }

            _logger.LogDebug("Claude project folder not found yet, retrying in 5s...");
            await Task.Delay(5000, stoppingToken);
        }

        _logger.LogInformation("ChatLogStatsWatcherService polling {Path} every 500ms", _watchPath);

        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Errors thrown by a scan are logged and swallowed here, so one failing tick does
                // not end the polling loop.
                ScanFiles();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ChatLogStatsWatcherService tick");
            }
        }
    }

    private void ScanFiles()
    {
        // The folder can vanish after startup; in that case a tick does nothing.
        if (!Directory.Exists(_watchPath))
        {
            return;
        }

        // Unknown files last written more than 24 hours ago are ignored, but a file already in
        // _knownFiles is checked whatever its age.
        var cutoff = DateTime.UtcNow.AddHours(-24);

        foreach (var filePath in Directory.EnumerateFiles(_watchPath, "*.jsonl"))
        {
            var fileName = Path.GetFileName(filePath);

            // Skip subagent files
            if (fileName.StartsWith("agent-"))
            {
                continue;
            }

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.LastWriteTimeUtc < cutoff && !_knownFiles.ContainsKey(fileName))
            {
                continue;
            }

            var lastWrite = fileInfo.LastWriteTimeUtc;
            // Equal timestamps count as unchanged. Example: stored 10:00:00, file still 10:00:00,
            // so it is skipped; after a write at 10:00:05 it is processed again.
            if (_knownFiles.TryGetValue(fileName, out var knownLastWrite) && knownLastWrite >= lastWrite)
            {
                continue;
            }

            var sessionId = Path.GetFileNameWithoutExtension(filePath);
            try
            {
                ProcessChatLog(sessionId, filePath);
                // The write time stored here is the one read before processing. A write made
                // during processing carries a later time, so that file is picked up on the next
                // tick.
                _knownFiles[fileName] = lastWrite;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing chat log {FileName}", fileName);
                // Remove from known files so we retry next tick
                _knownFiles.Remove(fileName);
            }
        }
    }

    private void ProcessChatLog(string sessionId, string filePath)
    {
        // The whole file is re-read on every change. Lines handled before are filtered out later
        // by matching their uuid against messages that already have tokens.
        var lines = File.ReadAllLines(filePath);

        // Collect usage per uuid from lines that have non-zero token counts.
        var usageByUuid = new Dictionary<string, (long InputTokens, long OutputTokens, long CacheWrite, long CacheRead)>();

        // Track which lines start an assistant loop (first assistant after a user, or session start).
        // Only the first assistant line per loop is counted.
        bool inAssistantLoop = true;

        foreach (var line in lines)
        {
            JsonElement doc;
            try
            {
                doc = JsonSerializer.Deserialize<JsonElement>(line);
            }
            catch (JsonException)
            {
                continue;
            }

            if (!doc.TryGetProperty("type", out var typeProp))
            {
                continue;
            }

            var lineType = typeProp.GetString();

            // A user line reopens the loop. Example: user, assistant A, assistant B, user,
            // assistant C, so only A and C are considered.
            if (lineType == "user")
            {
                inAssistantLoop = true;
                continue;
            }

            if (lineType != "assistant")
            {
                continue;
            }

            // Only count the first assistant line per loop
            if (!inAssistantLoop)
            {
                continue;
            }

            // Skip streaming lines with no real content
            if (doc.TryGetProperty("message", out var msgCheck) &&
                msgCheck.TryGetProperty("stop_reason", out var stopReasonCheck) &&
                stopReasonCheck.ValueKind == JsonValueKind.String &&
                stopReasonCheck.GetString() == "None")
            {
                continue;
            }

            // The loop closes only here. A line skipped by the stop_reason check therefore leaves
            // the next assistant line eligible, while a line with no uuid or zero usage still
            // closes the loop.
            inAssistantLoop = false;

            var uuid = doc.TryGetProperty("uuid", out var uuidProp) ? uuidProp.GetString() : null;
            if (string.IsNullOrEmpty(uuid))
            {
                continue;
            }

            // Only lines with at least one non-zero count are kept; a later line with the same
            // uuid overwrites the earlier entry.
            var (inTok, outTok, cw, cr) = _importService.ExtractTokensFromLine(line);
            if (inTok > 0 || outTok > 0 || cw > 0 || cr > 0)
            {
                usageByUuid[uuid] = (inTok, outTok, cw, cr);
            }
        }

        if (usageByUuid.Count == 0)
        {
            return;
        }

        // A fresh scope is opened per file because the hosted service outlives any request scope
        // and needs its own database context.
        using var scope = _scopeFactory.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<Data.NHibernate.CodeDbContext>();

        // The session id is the file name without its extension; if no chat has that id, nothing
        // is written.
        var chat = ctx.ChatsNoCache.FirstOrDefault(c => c.SessionId == sessionId);
        if (chat == null)
        {
            return;
        }

        var changedMessages = new List<Data.ChatMessage>();

        // Remove entries if tokens were already imported for them (check raw content for uuid).
        foreach (var m in chat.Messages)
        {
            // A message that already has input or output tokens and whose Raw contains a collected
            // uuid removes that uuid, so re-reading a log cannot add the same usage twice.
            if (m is { InputTokens: 0, OutputTokens: 0 } || string.IsNullOrEmpty(m.Raw))
            {
                continue;
            }

            foreach (var uuid in usageByUuid.Keys.ToList())
            {
                if (m.Raw.Contains(uuid, StringComparison.Ordinal))
                {
                    usageByUuid.Remove(uuid);
                }
            }
        }

        if (usageByUuid.Count == 0)
        {
            return;
        }

        // Match usage entries to DB messages by checking if the message's Raw contains the uuid
        foreach (var m in chat.Messages)
        {
            // Usage is assigned only to "output" and "toolUse" messages.
            if (m.MessageType is not ("output" or "toolUse"))
            {
                continue;
            }

            if (m.InputTokens != 0 || m.OutputTokens != 0 || string.IsNullOrEmpty(m.Raw))
            {
                continue;
            }

            // The first uuid found in Raw wins. Removing it after assignment below means each
            // usage entry fills at most one message.
            string? matchedUuid = null;
            foreach (var entry in usageByUuid)
            {
                if (m.Raw.Contains(entry.Key, StringComparison.Ordinal))
                {
                    matchedUuid = entry.Key;
                    break;
                }
            }

            if (matchedUuid == null)
            {
                continue;
            }

            var (inputTokens, outputTokens, cacheWrite, cacheRead) = usageByUuid[matchedUuid];
            // The counts are read as long and cast to int when stored and priced.
            m.InputTokens = (int)inputTokens;
            m.OutputTokens = (int)outputTokens;
            m.CacheWriteTokens = (int)cacheWrite;
            m.CacheReadTokens = (int)cacheRead;
            var messageCost = _pricingService.CalculateCostBreakdown((int)inputTokens, (int)outputTokens, (int)cacheWrite, (int)cacheRead, chat.Environment);
            m.Cost = messageCost.TotalCost;
            changedMessages.Add(m);
            usageByUuid.Remove(matchedUuid);
        }

        if (changedMessages.Count == 0)
        {
            return;
        }

        // Update chat aggregate totals
        foreach (var m in changedMessages)
        {
            // Totals grow by the newly filled messages only, rather than being recomputed from
            // every message.
            chat.TotalInputTokens += m.InputTokens;
            chat.TotalOutputTokens += m.OutputTokens;
            chat.TotalCacheWriteTokens += m.CacheWriteTokens;
            chat.TotalCacheReadTokens += m.CacheReadTokens;
            chat.TotalCost += m.Cost;

            if (m.Cost > 0)
            {
                // The breakdown is priced again only to split the cost into its four categories;
                // messages with zero cost add nothing to those category totals.
                var costBreakdown = _pricingService.CalculateCostBreakdown(m.InputTokens, m.OutputTokens, m.CacheWriteTokens, m.CacheReadTokens, chat.Environment);
                chat.TotalInputCost += costBreakdown.InputCost;
                chat.TotalOutputCost += costBreakdown.OutputCost;
                chat.TotalCacheWriteCost += costBreakdown.CacheWriteCost;
                chat.TotalCacheReadCost += costBreakdown.CacheReadCost;
            }
        }

        // The save is awaited synchronously because the scan path is synchronous.
        ctx.SaveChangesAsync().GetAwaiter().GetResult();

        // Broadcast SignalR updates so the UI refreshes
        foreach (var m in changedMessages)
        {
            // Updates are sent only after the save, so the UI receives values that are already
            // stored.
            _eventBroadcastService.BroadcastMessageUpdateAsync(chat.Id, m);
        }

        _eventBroadcastService.BroadcastTotalsUpdateAsync(chat.Id, chat.TotalProcessingTimeMs,
            chat.TotalCost, chat.TotalInputTokens, chat.TotalOutputTokens,
            chat.TotalCacheWriteTokens, chat.TotalCacheReadTokens);
    }
}
