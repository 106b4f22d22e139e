/*
 * Serves analytics endpoints that load Chat rows whose UpdatedAt lies in a half-open range, bucket
 * them by calendar period in memory and return series with empty periods filled in. It also starts
 * maintenance work: stats recalculation, subagent chat import, commit reassignment and a
 * ClickHouse push. Those operations record progress as status objects in a static dictionary keyed
 * by operation name, through SetOperationStatus, when they start and when they finish. The
 * matching status endpoints read those objects back with GetOperationStatus, so clients start an
 * operation, then poll its status or wait for the broadcast sent on completion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Code.Services;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Code.Data;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Returns one entry per calendar month from the month containing start up to end, each stamped
    /// in Hour with the first day of that month in UTC. TotalMessages sums each chat's
    /// MessageCount, while MessageCount counts the chats in that month.
    /// </summary>
    private async Task<ActionResult<List<HourlyMessageData>>> GetMonthlyMessagesData(DateTime start, DateTime end)
    {
        // Only the range filter runs in the database; grouping and summing happen in memory on the
        // loaded list.
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();
        
        // Groups by the year and month of UpdatedAt as stored, with no time-zone conversion, so
        // the buckets match the UTC month starts built below only if UpdatedAt is kept in UTC.
        var monthlyData = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();
        
        var result = monthlyData.Select(g => new HourlyMessageData 
        { 
            Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc), 
            TotalMessages = g.TotalMessages, 
            TotalProcessingTimeMs = g.TotalProcessingTimeMs, 
            MessageCount = g.MessageCount 
        }).ToList();
        
        // Fill gaps for months with no data
        var filledResult = new List<HourlyMessageData>();
        // Anchors to the first day of start's month so a partial first month still gets a slot.
        // With start 2024-01-15 and end 2024-03-01 the loop yields January and February only,
        // because the strict "< end" excludes March.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            // Searches the month list linearly; there is at most one result per year and month, so
            // the first match is the only one.
            var existing = result.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);
            filledResult.Add(existing ?? new HourlyMessageData 
            { 
                Hour = currentMonth, 
                TotalMessages = 0, 
                TotalProcessingTimeMs = 0, 
                MessageCount = 0 
            });
            currentMonth = currentMonth.AddMonths(1);
        }
        
        return Ok(filledResult);
    }
    
    /// <summary>
    /// Builds a dense time-slot by environment matrix. Each matrix row is a dictionary holding
    /// "hour" (the slot start) plus one entry per environment that had chats in that slot, carrying
    /// cost, total tokens and output tokens per second. Environments with no chats in a slot have
    /// no key in that row.
    /// </summary>
    [HttpGet("environment-by-granularity")]
    public async Task<ActionResult> GetEnvironmentByGranularity(
        [FromQuery] string granularity,
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // Use ParseDateRange to handle null/empty dates
            var dateRange = ParseDateRange(startDate, endDate);
            // ParseDateRange yields null for a range it rejects, which is answered with 400 before
            // any query runs.
            if (!dateRange.HasValue)
                return BadRequest(new { error = Extensions.Translate("Invalid date range", null, null) });
            var (queryStart, queryEnd) = dateRange.Value;
            
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= queryStart && c.UpdatedAt < queryEnd)
                .ToListAsync();
            
            // Empty or null environments are reported as "default"; the same mapping is used when
            // grouping each slot below, so the names line up with the matrix keys.
            var environments = chats
                .Select(c => string.IsNullOrEmpty(c.Environment) ? "default" : c.Environment)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            
            // Generate time period slots
            var timeSlots = new List<DateTime>();
            // Matching is lower-cased, and any value other than weekly, monthly or daily falls
            // through to hourly slots.
            var gran = granularity.ToLower();
            
            if (gran == "weekly")
            {
                // Weekly slots step seven days from whatever GetStartOfWeek returns for
                // queryStart, and each slot is kept only when its week overlaps [queryStart,
                // queryEnd).
                var current = GetStartOfWeek(queryStart);
                while (current < queryEnd)
                {
                    var weekEnd = current.AddDays(7);
                    if (weekEnd > queryStart && current < queryEnd)
                        timeSlots.Add(current);
                    current = current.AddDays(7);
                }
            }
            else if (gran == "monthly")
            {
                // Monthly, daily and hourly slots truncate queryStart down to the period boundary,
                // so a range starting mid-period still includes that period's slot.
                var current = new DateTime(queryStart.Year, queryStart.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                while (current < queryEnd)
                {
                    timeSlots.Add(current);
                    current = current.AddMonths(1);
                }
            }
            else if (gran == "daily")
            {
                var current = new DateTime(queryStart.Year, queryStart.Month, queryStart.Day, 0, 0, 0, DateTimeKind.Utc);
                while (current < queryEnd)
                {
                    timeSlots.Add(current);
                    current = current.AddDays(1);
                }
            }
            else // hourly
            {
                var current = new DateTime(queryStart.Year, queryStart.Month, queryStart.Day, queryStart.Hour, 0, 0, DateTimeKind.Utc);
                while (current < queryEnd)
                {
                    timeSlots.Add(current);
                    current = current.AddHours(1);
                }
            }
            
            // Helper to get time slot for a chat based on granularity
            static DateTime GetPeriodStart(DateTime createdAt, string granularity)
            {
                // Maps a timestamp to the start of its bucket so the chat groups can be looked up
                // by slot. The weekly case uses the Monday of the ISO week: 2021-01-01, a Friday,
                // belongs to ISO week 53 of 2020 and maps to 2020-12-28.
                switch (granularity)
                {
                    case "weekly":
                        return ISOWeek.ToDateTime(ISOWeek.GetYear(createdAt), ISOWeek.GetWeekOfYear(createdAt), DayOfWeek.Monday);
                    case "monthly":
                        return new DateTime(createdAt.Year, createdAt.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                    case "daily":
                        return new DateTime(createdAt.Year, createdAt.Month, createdAt.Day, 0, 0, 0, DateTimeKind.Utc);
                    default: // hourly
                        return new DateTime(createdAt.Year, createdAt.Month, createdAt.Day, createdAt.Hour, 0, 0, DateTimeKind.Utc);
                }
            }
            
            // Group chats by the period they fall into
            var chatsByPeriod = chats.GroupBy(c => GetPeriodStart(c.UpdatedAt, gran))
                .ToDictionary(g => g.Key, g => g.ToList());
            
            // Build dense matrix with all timeSlots
            var matrix = new List<Dictionary<string, object>>();
            // Every generated slot produces a row even without chats, so the matrix has exactly as
            // many rows as timeSlots, in the same order.
            foreach (var slot in timeSlots)
            {
                var entry = new Dictionary<string, object> { ["hour"] = slot };
                
                // Get chats for this period
                // First try exact match, then fall back to looking for matching period by comparing start dates
                List<Data.Chat> periodChats;
                // DateTime equality compares ticks only, so the Unspecified kind returned by
                // ISOWeek.ToDateTime still matches a Utc slot with the same instant.
                if (chatsByPeriod.TryGetValue(slot, out var exactChats))
                {
                    periodChats = exactChats;
                }
                else if (gran == "weekly")
                {
                    // For weekly: match by week start date
                    periodChats = chatsByPeriod.FirstOrDefault(kv => 
                        kv.Key.Year == slot.Year && 
                        ISOWeek.GetWeekOfYear(kv.Key) == ISOWeek.GetWeekOfYear(slot)
                    ).Value;
                }
                else
                {
                    periodChats = null;
                }
                
                // periodChats is null both for non-weekly misses and when the weekly fallback
                // finds nothing, because FirstOrDefault on the dictionary then yields a default
                // pair whose Value is null.
                if (periodChats != null)
                {
                    var periodByEnv = periodChats.GroupBy(c => string.IsNullOrEmpty(c.Environment) ? "default" : c.Environment);
                    
                    foreach (var g in periodByEnv)
                    {
                        var envTotalCost = g.Sum(c => c.TotalCost);
                        // Total tokens add input, output, cache-read and cache-write counts.
                        var envTotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens);
                        var envTotalOutputTokens = g.Sum(c => c.TotalOutputTokens);
                        var envTotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs);
                        // Output tokens per second of processing time: 500 output tokens over 2000
                        // ms gives 500 × 1000 / 2000 = 250. A zero processing total yields 0
                        // instead of dividing by zero.
                        var tokensPerSecond = envTotalProcessingTimeMs > 0 ? (envTotalOutputTokens * 1000.0) / envTotalProcessingTimeMs : 0;
                        entry[g.Key] = new { cost = envTotalCost, tokens = envTotalTokens, tokensPerSecond };
                    }
                }
                
                matrix.Add(entry);
            }
            
            
            return Ok(new
            {
                timeSlots = timeSlots,
                environments = environments,
                matrix = matrix
            });
        }
        catch (Exception ex)
        {
            // Any failure is logged and answered with 200 and empty collections of the same shape
            // as a successful response.
            logger.LogError(ex, "Failed to fetch environment by granularity");
            return Ok(new { timeSlots = new List<DateTime>(), environments = new List<string>(), matrix = new List<object>() });
        }
    }
    
    /// <summary>
    /// Follows the same month bucketing and gap filling as GetMonthlyMessagesData but sums token
    /// counts; CacheTokens adds cache reads and cache writes.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetMonthlyTotalTokensData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();
        
        var monthlyData = chats
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();
        
        var result = monthlyData.Select(g => new TotalTokensByGranularityData 
        { 
            Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc), 
            CacheTokens = g.CacheTokens, 
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();
        
        // Fill gaps for months with no data
        var filledResult = new List<TotalTokensByGranularityData>();
        // Anchored to the first day of start's month and bounded by "< end", so a month is
        // included only if its first day falls before end or it contains start.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var existing = result.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);
            filledResult.Add(existing ?? new TotalTokensByGranularityData 
            { 
                Hour = currentMonth, 
                CacheTokens = 0, 
                InputTokens = 0, 
                OutputTokens = 0
            });
            currentMonth = currentMonth.AddMonths(1);
        }
        
        return Ok(filledResult);
    }
    
    [HttpPost("recalculate-stats")]
    public IActionResult RecalculateStats()
    {
        // Status is set to running before the service is called, so a poll right after this
        // request never sees the previous run's result.
        SetOperationStatus("recalculate-stats", new RecalculateStatsStatus { Running = true });
        // The callback replaces the running status with the service's counts or error and a
        // completion time.
        _chatService.RecalculateAllStats((chatsFixed, tokensRemoved, error) =>
        {
            SetOperationStatus("recalculate-stats", new RecalculateStatsStatus
            {
                Running = false,
                ChatsFixed = chatsFixed,
                TokensRemoved = tokensRemoved,
                Error = error,
                CompletedAt = DateTime.UtcNow
            });
        });
        return Ok(new { message = Extensions.Translate("Recalculation started", null, null) });
    }

    /// <summary>
    /// With dryRun true (the default) the service's preview is returned directly. Otherwise the
    /// import runs in a background task and this call returns at once; clients follow it through
    /// the status endpoint or the completion broadcast.
    /// </summary>
    [HttpGet("import-subagent-chats")]
    public IActionResult ImportSubagentChats([FromQuery] bool dryRun = true)
    {
        try
        {
            if (dryRun)
            {
                var preview = _subagentImportService.RunDryRun();
                return Ok(new { success = true, message = preview });
            }

            // Marked running before the task is queued, so a status poll cannot land in a gap with
            // no status.
            SetOperationStatus("import-subagent-chats", new SubagentImportStatus { Running = true });
            _ = Task.Run(async () =>
            {
                try
                {
                    // Existing subagent chats and their messages are deleted first, so the import
                    // that follows recreates them.
                    var (chatsDeleted, messagesDeleted) = _subagentImportService.DeleteExistingSubagentChats();
                    logger.LogInformation("Deleted {ChatsDeleted} existing subagent chats with {MessagesDeleted} messages before import",
                        chatsDeleted, messagesDeleted);
                    var result = await _subagentImportService.RunImportAsync();
                    logger.LogInformation("Subagent import completed: created={Created}, alreadyExists={AlreadyExists}, parentNotFound={ParentNotFound}, totalMessages={TotalMessages}, errors={Errors}, limited={Limited}",
                        result.Created, result.AlreadyExists, result.ParentNotFound, result.TotalMessagesImported, result.Errors, result.LimitedByMax);
                    // Status is stored before the broadcast, so a client that polls on receiving
                    // the event reads the final counts.
                    SetOperationStatus("import-subagent-chats", new SubagentImportStatus
                    {
                        Running = false,
                        Created = result.Created,
                        AlreadyExists = result.AlreadyExists,
                        ParentNotFound = result.ParentNotFound,
                        Errors = result.Errors,
                        TotalMessagesImported = result.TotalMessagesImported,
                        LimitedByMax = result.LimitedByMax,
                        CompletedAt = DateTime.UtcNow
                    });
                    await _eventBroadcastService.BroadcastSubagentImportCompletedAsync(
                        result.Created, result.AlreadyExists, result.ParentNotFound,
                        result.Errors, result.TotalMessagesImported, result.LimitedByMax);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Subagent import failed");
                    // Failures inside the task cannot reach the outer catch, so they are recorded
                    // in the status and broadcast as a zero-count completion carrying an error.
                    SetOperationStatus("import-subagent-chats", new SubagentImportStatus
                    {
                        Running = false,
                        Error = Extensions.Translate("Subagent import failed: {message}", null, new Dictionary<string, string> { ["message"] = ex.Message }),
                        CompletedAt = DateTime.UtcNow
                    });
                    await _eventBroadcastService.BroadcastSubagentImportCompletedAsync(0, 0, 0, 0, 0, false, Extensions.Translate("Subagent import failed", null, null));
                }
            });
            return Ok(new { dryRun = false, message = Extensions.Translate("Import started", null, null) });
        }
        catch (Exception ex)
        {
            // Reached only by failures in the dry run or while starting the task.
            logger.LogError(ex, "Failed to run subagent import");
            return StatusCode(500, new { error = Extensions.Translate("Failed to run subagent import", null, null) });
        }
    }

    [HttpGet("import-subagent-chats-status")]
    public IActionResult GetSubagentImportStatus()
    {
        // Each status endpoint copies the stored object's fields into an anonymous object for the
        // response.
        var status = GetOperationStatus<SubagentImportStatus>("import-subagent-chats");
        return Ok(new
        {
            status.Running, status.Created, status.AlreadyExists, status.ParentNotFound,
            status.Errors, status.TotalMessagesImported, status.LimitedByMax, status.Error, status.CompletedAt
        });
    }

    [HttpGet("recalculate-stats-status")]
    public IActionResult GetRecalculateStatsStatus()
    {
        var status = GetOperationStatus<RecalculateStatsStatus>("recalculate-stats");
        return Ok(new
        {
            status.Running, status.ChatsFixed, status.TokensRemoved, status.Error, status.CompletedAt
        });
    }

    [HttpGet("push-to-clickhouse-status")]
    public IActionResult GetPushToClickHouseStatus()
    {
        var status = GetOperationStatus<PushToClickHouseStatus>("push-to-clickhouse");
        return Ok(new
        {
            status.Running, status.ChatsPushed, status.Error, status.CompletedAt
        });
    }
    
    [HttpPost("reassign-commits")]
    public IActionResult ReassignCommits([FromQuery] string repo = null)
    {
        // The task is discarded, so the response returns without waiting and this endpoint reports
        // nothing about its outcome; a null repo is passed through as is.
        _ = _chatService.ReassignCommitsAsync(repo);
        return Ok(new { message = Extensions.Translate("Commit reassignment started", null, null) });
    }

    [HttpPost("recalculate-commits")] // legacy alias
    public IActionResult RecalculateCommits([FromQuery] string repo = null)
    {
        // Delegates to ReassignCommits, so both routes behave identically.
        return ReassignCommits(repo);
    }
    
    [HttpPost("push-to-clickhouse")]
    public async Task<IActionResult> PushToClickHouse()
    {
        // The null implementation stands for an unconfigured ClickHouse, answered with 404.
        if (_clickHouseAnalytics is Code.Services.NullClickHouseAnalyticsService)
        {
            return NotFound(new { error = Extensions.Translate("ClickHouse is not configured", null, null) });
        }

        var projectName = _projectSettingsService.GetProjectName();
        // Makes the push incremental: only chats updated strictly after the newest UpdatedAt
        // already stored for this project are loaded, and all chats are loaded when none is
        // stored.
        var maxUpdatedAt = await _clickHouseAnalytics.GetMaxUpdatedAtAsync(projectName);
        IQueryable<Data.Chat> query = _context.Chats;
        if (maxUpdatedAt.HasValue)
        {
            // The strict "greater than" means chats whose UpdatedAt equals the stored maximum are
            // not sent again.
            query = query.Where(c => c.UpdatedAt > maxUpdatedAt.Value);
        }
        // Chats are loaded before responding, so the count can be reported in the message; the
        // background task works on this loaded list.
        var chats = await query.ToListAsync();
        var chatsPushed = chats.Count;

        SetOperationStatus("push-to-clickhouse", new PushToClickHouseStatus { Running = true });
        _ = Task.Run(async () =>
        {
            string error = null;
            try
            {
                // With nothing newer there is no push call, but the finally block still records
                // the status and broadcasts with a count of zero.
                if (chatsPushed > 0)
                {
                    await _clickHouseAnalytics.PushChatsBatchAsync(projectName, chats);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.LogError(ex, "Failed to push chats to ClickHouse");
            }
            finally
            {
                // Runs on success and failure alike, so Running always returns to false;
                // ChatsPushed is the loaded count even when the push threw.
                SetOperationStatus("push-to-clickhouse", new PushToClickHouseStatus
                {
                    Running = false,
                    ChatsPushed = chatsPushed,
                    Error = error,
                    CompletedAt = DateTime.UtcNow
                });
                // Always broadcast completion, whether PushChatsBatchAsync succeeded or threw.
                await _eventBroadcastService.BroadcastClickHousePushCompletedAsync(chatsPushed, error);
            }
        });

        return Ok(new { message = Extensions.Translate("Pushing {chatsPushed} chats to ClickHouse", null, new Dictionary<string, string> { ["chatsPushed"] = chatsPushed.ToString() }) });
    }

    /// <summary>
    /// Static, so statuses are shared by every controller instance and request and persist for the
    /// life of the process. Values are the status classes below, keyed by operation name.
    /// </summary>
    private static readonly Dictionary<string, object> _operationStatuses = [];
    /// <summary>
    /// Lock object kept alongside the shared status dictionary.
    /// </summary>
    private static readonly Lock _statusLock = new();

    /// <summary>
    /// Properties are init-only, so a status is never changed in place; each update stores a new
    /// object under the operation's key.
    /// </summary>
    private class SubagentImportStatus
    {
        public bool Running { get; init; }
        public int Created { get; init; }
        public int AlreadyExists { get; init; }
        public int ParentNotFound { get; init; }
        public int Errors { get; init; }
        /// <summary>
        /// Typed long, unlike the other int counters.
        /// </summary>
        public long TotalMessagesImported { get; init; }
        public bool LimitedByMax { get; init; }
        public string Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    /// <summary>
    /// Filled from the values the chat service passes to the recalculation callback.
    /// </summary>
    private class RecalculateStatsStatus
    {
        public bool Running { get; init; }
        public int ChatsFixed { get; init; }
        public int TokensRemoved { get; init; }
        public string Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }

    /// <summary>
    /// ChatsPushed is the number of chats loaded for the push.
    /// </summary>
    private class PushToClickHouseStatus
    {
        public bool Running { get; init; }
        public int ChatsPushed { get; init; }
        public string Error { get; init; }
        public DateTime? CompletedAt { get; init; }
    }
}
