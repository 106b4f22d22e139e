using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using Code.Data;
using Code.Models.Analytics;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// NonAction keeps this method out of routing, so the HttpGet attribute on it never maps a
    /// request here.
    /// </summary>
    [NonAction] // "daily-stats" is built from src/Controllers/AnalyticsController.cs
    [HttpGet("daily-stats")]
    public async Task<ActionResult<List<DailyStats>>> GetDailyStats(
        [FromQuery] string? startDate = null,
        [FromQuery] string? endDate = null)
    {
        // Tool calls are counted in their own query and keyed by a (Year, Month, Day) tuple so
        // they can be joined to the chat rows in memory. GroupBy makes each key unique, so
        // ToDictionary cannot meet a duplicate.
        var db = _context;

        // Parse date range; default to last 30 days
        DateTime end;
        DateTime start;
        // A missing or unparsable endDate falls back to today instead of producing an error. The
        // value is converted to UTC before its date is taken, so the range ends at the last tick
        // (23:59:59.9999999) of that UTC day and the end check below can stay inclusive.
        if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
        {
            end = parsedEnd.ToUniversalTime().Date.AddDays(1).AddTicks(-1); // End of the endDate day
        }
        else
        {
            end = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1); // End of today
        }

        if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStart))
        {
            start = parsedStart.ToUniversalTime().Date; // Start of the startDate day
        }
        else
        {
            // Going back 29 days and counting today gives 30 calendar days. If today is the 30th
            // of a month, start is midnight UTC on the 1st.
            start = DateTime.UtcNow.Date.AddDays(-29); // Start 29 days ago
        }

        // Count tool calls per UTC date within the date range
        var toolCallGroups = (await db.ChatMessages
            .Where(t => t.MessageType == "toolUse" && t.CreatedAt >= start && t.CreatedAt <= end)
            .GroupBy(t => new
            {
                t.CreatedAt.Year,
                t.CreatedAt.Month,
                t.CreatedAt.Day
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                ToolsUsed = g.Count()
            })
            .ToListAsync())
            .ToDictionary(t => (t.Year, t.Month, t.Day));

        // Group chats by UTC date (day)
        var chatGroups = await db.Chats
            .Where(c => c.CreatedAt >= start && c.CreatedAt <= end)
            .GroupBy(c => new
            {
                c.CreatedAt.Year,
                c.CreatedAt.Month,
                c.CreatedAt.Day
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                ChatsCreated = g.Count(),
                MessagesSent = g.Count(), // Default 1 message per chat
                Cost = g.Sum(c => c.TotalCost),
                ProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                ActiveSessions = g.Select(c => c.SessionId).Distinct().Count()
            })
            .ToListAsync();

        // Only days that have at least one chat produce a row, and there is no zero-filling. A day
        // with tool calls but no chats is left out, and a day with chats but no tool calls gets
        // ToolsUsed 0 from the failed lookup.
        var dailyStats = chatGroups
            .OrderBy(d => d.Year)
            .ThenBy(d => d.Month)
            .ThenBy(d => d.Day)
            .Select(d => new
            {
                d.Year,
                d.Month,
                d.Day,
                d.ChatsCreated,
                d.MessagesSent,
                ToolsUsed = toolCallGroups.TryGetValue((d.Year, d.Month, d.Day), out var tools) ? tools.ToolsUsed : 0,
                d.Cost,
                d.ProcessingTimeMs,
                d.ActiveSessions
            })
            .Select(item => new DailyStats
            {
                Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc).ToString("yyyy-MM-dd"),
                ChatsCreated = item.ChatsCreated,
                MessagesSent = item.MessagesSent,
                ToolsUsed = item.ToolsUsed,
                Cost = item.Cost,
                ProcessingTimeMs = item.ProcessingTimeMs,
                ActiveSessions = item.ActiveSessions
            })
            .ToList();

        // Days are ordered oldest first because the sort above runs in memory after both queries
        // have been materialised.
        return Ok(dailyStats);
    }

    /// <summary>
    /// Chats are bucketed by UpdatedAt, so a chat's whole totals land in the hour of its last
    /// update, not the hour it was created.
    /// </summary>
    [HttpGet("token-consumption")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetTokenConsumption()
    {
        var db = _context;

        var end = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1); // End of today
        // Seven days back plus today covers 8 calendar days, which is at most 192 hourly buckets.
        // Only hours that contain a chat appear in the result.
        var start = DateTime.UtcNow.Date.AddDays(-7); // Start 7 days ago

        // The query projects only the columns needed, and grouping happens in memory after the
        // fetch.
        var chats = await db.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt <= end)
            .Select(c => new
            {
                c.UpdatedAt,
                TotalInputTokens = c.TotalInputTokens,
                TotalOutputTokens = c.TotalOutputTokens,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs
            })
            .ToListAsync();

        // Group chats by hour
        var chatGroups = chats
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new HourlyTokenData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                TotalTokens = g.Sum(c => c.TotalOutputTokens),
                TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        return Ok(chatGroups);
    }

    /// <summary>
    /// There is no date filter here, so every chat row is loaded and grouped in memory. The key is
    /// the hour of UpdatedAt (0 to 23), so the same hour on every day shares one bucket.
    /// </summary>
    [HttpGet("token-consumption-by-hour")]
    public async Task<ActionResult<List<HourOfDayTokenData>>> GetTokenConsumptionByHour()
    {
        var db = _context;

        // TotalTokens below adds input, output, cache-read and cache-write tokens. The rate uses
        // output tokens only.
        var chats = await db.Chats
            .Select(c => new
            {
                c.UpdatedAt,
                TotalInputTokens = c.TotalInputTokens,
                TotalOutputTokens = c.TotalOutputTokens,
                TotalCacheReadTokens = c.TotalCacheReadTokens,
                TotalCacheWriteTokens = c.TotalCacheWriteTokens,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs
            })
            .ToListAsync();

        // Group chats by hour of day
        var chatGroups = chats
            .GroupBy(c => c.UpdatedAt.Hour)
            .Select(g => new HourOfDayTokenData
            {
                Hour = g.Key,
                TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                TotalMessages = g.Count(),
                DataPoints = g.Count(),
                AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                    ? g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                    : 0
            })
            .OrderBy(h => h.Hour)
            .ToList();

        // TotalMessages and DataPoints both hold the chat count for that hour. The rate is guarded
        // against a zero time sum: 5000 output tokens over 2000 ms gives 5000 × 1000 / 2000 = 2500
        // tokens per second, and a zero sum gives 0.
        return Ok(chatGroups);
    }

    /// <summary>
    /// Unlike the date-range endpoints, start and end are exact instants here and are not truncated
    /// to a day.
    /// </summary>
    [HttpGet("messages-per-hour")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetMessagesPerHour(
        [FromQuery] int? rangeHours = 24,
        [FromQuery] string? startDate = null,
        [FromQuery] string? endDate = null)
    {
        var db = _context;

        DateTime start;
        DateTime end;

        if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStart))
        {
            start = parsedStart.ToUniversalTime();
        }
        else
        {
            // Unary minus binds before ??. A null rangeHours gives -24, so the default window is
            // 24 hours, and rangeHours=6 starts 6 hours before now. A negative rangeHours puts
            // start after now, so nothing matches.
            start = DateTime.UtcNow.AddHours(-rangeHours ?? -24);
        }

        if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
        {
            end = parsedEnd.ToUniversalTime();
        }
        else
        {
            end = DateTime.UtcNow;
        }

        // Grouping and ordering run in the query, so rows arrive already sorted by hour. Hours
        // with no chats are absent.
        var chats = await db.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt <= end)
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                TotalMessages = g.Sum(c => c.MessageCount),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // TotalMessages sums each chat's stored MessageCount, while MessageCount here is the
        // number of chats in the hour.
        var chatGroups = chats
            .Select(g => new HourlyMessageData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
                TotalMessages = g.TotalMessages,
                TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                MessageCount = g.MessageCount
            })
            .ToList();

        return Ok(chatGroups);
    }

    /// <summary>
    /// As with the token version, every chat is loaded and grouped by hour of day, 0 to 23.
    /// </summary>
    [HttpGet("messages-per-hour-by-hour")]
    public async Task<ActionResult<List<HourOfDayMessageData>>> GetMessagesPerHourByHour()
    {
        var db = _context;

        var chats = await db.Chats
            .Select(c => new
            {
                c.UpdatedAt,
                c.MessageCount,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs
            })
            .ToListAsync();

        // A negative MessageCount is clamped to 0 both in the total and in the rate, so both use
        // the same numerator. For example, 30 messages over 6000 ms gives 30 × 1000 / 6000 = 5 per
        // second, and a zero time sum gives 0.
        var chatGroups = chats
            .GroupBy(c => c.UpdatedAt.Hour)
            .Select(g => new HourOfDayMessageData
            {
                Hour = g.Key,
                TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                DataPoints = g.Count(),
                AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                    ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                    : 0
            })
            .OrderBy(h => h.Hour)
            .ToList();

        return Ok(chatGroups);
    }

    /// <summary>
    /// Every chat is loaded with no date filter. Bucketing is by the weekday of UpdatedAt.
    /// </summary>
    [HttpGet("token-consumption-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekTokenData>>> GetTokenConsumptionByDayOfWeek()
    {
        var db = _context;

        var chats = await db.Chats
            .Select(c => new
            {
                c.UpdatedAt,
                TotalInputTokens = c.TotalInputTokens,
                TotalOutputTokens = c.TotalOutputTokens,
                TotalCacheReadTokens = c.TotalCacheReadTokens,
                TotalCacheWriteTokens = c.TotalCacheWriteTokens,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs
            })
            .ToListAsync();

        // Group chats by day of week (0=Sunday, 1=Monday, ..., 6=Saturday)
        var chatGroups = chats
            .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
            .Select(g => new DayOfWeekTokenData
            {
                DayOfWeek = g.Key,
                TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                TotalMessages = g.Count(),
                DataPoints = g.Count(),
                AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                    ? g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                    : 0
            })
            .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek) // Monday first
            .ToList();

        // The sort key maps Sunday (0) to 7, so keys 0, 1 and 6 come out as 1, 6, 0, with Monday
        // first and Sunday last. Weekdays with no chats are absent.
        return Ok(chatGroups);
    }

    [HttpGet("messages-per-hour-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekMessageData>>> GetMessagesPerHourByDayOfWeek()
    {
        var db = _context;

        var chats = await db.Chats
            .Select(c => new
            {
                c.UpdatedAt,
                c.MessageCount,
                TotalProcessingTimeMs = c.TotalProcessingTimeMs
            })
            .ToListAsync();

        // Group chats by day of week (0=Sunday, 1=Monday, ..., 6=Saturday)
        var chatGroups = chats
            .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
            .Select(g => new DayOfWeekMessageData
            {
                DayOfWeek = g.Key,
                TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                DataPoints = g.Count(),
                AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                    ? g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                    : 0
            })
            .OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek) // Monday first
            .ToList();

        return Ok(chatGroups);
    }

    /// <summary>
    /// The default start goes back 30 days, which with today spans 31 calendar days. The
    /// daily-stats default goes back 29. Only hours with chats produce a row.
    /// </summary>
    [HttpGet("total-tokens-by-hour")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByHour(
        [FromQuery] string? startDate = null,
        [FromQuery] string? endDate = null)
    {
        var db = _context;

        DateTime end;
        DateTime start;

        if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
        {
            end = parsedEnd.ToUniversalTime().Date.AddDays(1).AddTicks(-1);
        }
        else
        {
            end = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1);
        }

        if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStart))
        {
            start = parsedStart.ToUniversalTime().Date;
        }
        else
        {
            start = DateTime.UtcNow.Date.AddDays(-30);
        }

        var chats = await db.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt <= end)
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day,
                c.UpdatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        var chatGroups = chats
            .Select(g => new TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.CacheTokens,
                InputTokens = g.InputTokens,
                OutputTokens = g.OutputTokens
            })
            .ToList();

        return Ok(chatGroups);
    }

    /// <summary>
    /// Same range rules as the hourly endpoint, but grouped by day. The Hour field carries midnight
    /// UTC of each day.
    /// </summary>
    [HttpGet("total-tokens-by-day")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByDay(
        [FromQuery] string? startDate = null,
        [FromQuery] string? endDate = null)
    {
        var db = _context;

        DateTime end;
        DateTime start;

        if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
        {
            end = parsedEnd.ToUniversalTime().Date.AddDays(1).AddTicks(-1);
        }
        else
        {
            end = DateTime.UtcNow.Date.AddDays(1).AddTicks(-1);
        }

        if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStart))
        {
            start = parsedStart.ToUniversalTime().Date;
        }
        else
        {
            start = DateTime.UtcNow.Date.AddDays(-30);
        }

        var chats = await db.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt <= end)
            .GroupBy(c => new
            {
                c.UpdatedAt.Year,
                c.UpdatedAt.Month,
                c.UpdatedAt.Day
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                InputTokens = g.Sum(c => c.TotalInputTokens),
                OutputTokens = g.Sum(c => c.TotalOutputTokens)
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ToListAsync();

        var chatGroups = chats
            .Select(g => new TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.CacheTokens,
                InputTokens = g.InputTokens,
                OutputTokens = g.OutputTokens
            })
            .ToList();

        return Ok(chatGroups);
    }
}
