/*
 * Serves two usage endpoints on the analytics controller that group chat records into time
 * buckets. Each runs a grouped database query over chats, keyed by the calendar parts of UpdatedAt
 * and ordered oldest first. It then maps each group to a response model with a formatted date
 * string. The daily endpoint also counts tool-use messages in a second query and joins them in
 * memory by the same day key. Failures are logged and returned as a 500 carrying the exception
 * message.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using System.Linq.Expressions;

namespace Code.Controllers
{
    public partial class AnalyticsController
    {
        [HttpGet("daily")]
        public async Task<ActionResult<List<DailyStats>>> GetDailyStats([FromQuery] int days = 30)
        {
            try
            {
                // With days = 30, the window opens at midnight 30 days before today's UTC date, so
                // today's partial day is included too. A negative value moves the start into the
                // future and yields an empty list.
                var startDate = DateTime.UtcNow.AddDays(-days).Date;
                // Tags the cutoff as UTC when it is bound into the query.
                startDate = DateTime.SpecifyKind(startDate, DateTimeKind.Utc);

                // Chats are bucketed by their last update, not by creation, so a chat counts only
                // on the day it was last touched. The (long?) casts with ?? 0L turn a null
                // database sum into 0. ActiveSessions counts distinct SessionId values per day, so
                // one session spanning two days counts once in each.
                var rawData = await _context.Chats
                    .Where(c => c.UpdatedAt >= startDate)
                    .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
                    .Select(g => new
                    {
                        g.Key.Year,
                        g.Key.Month,
                        g.Key.Day,
                        ChatsCreated = (long)g.Count(),
                        MessagesSent = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                        Cost = g.Sum(c => c.TotalCost),
                        ProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L,
                        ActiveSessions = (long)g.Select(c => c.SessionId).Distinct().Count()
                    })
                    .OrderBy(d => d.Year)
                    .ThenBy(d => d.Month)
                    .ThenBy(d => d.Day)
                    .ToListAsync();

                // Tool calls of those chats, by the same day
                var toolsUsed = (await _context.ChatMessages
                    .Where(m => m.MessageType == "toolUse" && m.Chat!.UpdatedAt >= startDate)
                    .GroupBy(m => new { m.Chat!.UpdatedAt.Year, m.Chat.UpdatedAt.Month, m.Chat.UpdatedAt.Day })
                    .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, Count = (long)g.Count() })
                    .ToListAsync())
                    .ToDictionary(t => (t.Year, t.Month, t.Day), t => t.Count);

                // Only days that have chats produce an entry, so days with no chats are absent
                // rather than zero. GetValueOrDefault gives ToolsUsed 0 for a day with no tool-use
                // messages.
                var stats = rawData.Select(item => new DailyStats
                {
                    Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc).ToString("yyyy-MM-dd"),
                    ChatsCreated = item.ChatsCreated,
                    MessagesSent = item.MessagesSent,
                    ToolsUsed = toolsUsed.GetValueOrDefault((item.Year, item.Month, item.Day)),
                    Cost = item.Cost,
                    ProcessingTimeMs = item.ProcessingTimeMs,
                    ActiveSessions = item.ActiveSessions
                }).ToList();

                return Ok(stats);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch daily stats");
                // Only the error text goes through Translate; details carries the raw exception
                // message.
                return StatusCode(500, new { error = "Failed to fetch daily stats".Translate(), details = ex.Message });
            }
        }

        [HttpGet("hourly-tokens")]
        public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens([FromQuery] DateTime start, [FromQuery] DateTime end)
        {
            try
            {
                // Both bounds are inclusive and archived chats are skipped, unlike the daily
                // query. If start is after end, the result is an empty list.
                var rawData = await _context.Chats
                    .Where(c => c.UpdatedAt >= start && c.UpdatedAt <= end && !c.IsArchived)
                    .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                    .Select(g => new
                    {
                        g.Key.Year,
                        g.Key.Month,
                        g.Key.Day,
                        g.Key.Hour,
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        TotalCost = g.Sum(c => c.TotalCost),
                        ChatCount = g.Count()
                    })
                    .OrderBy(d => d.Year)
                    .ThenBy(d => d.Month)
                    .ThenBy(d => d.Day)
                    .ThenBy(d => d.Hour)
                    .ToListAsync();

                // Both strings describe the same hour bucket. For hour 14, Date is the round-trip
                // ISO form ending in T14:00:00.0000000Z, and Hour reads as the date followed by
                // 14:00.
                var stats = rawData.Select(item => new HourlyTokenData
                {
                    Date = new DateTime(item.Year, item.Month, item.Day, item.Hour, 0, 0, DateTimeKind.Utc).ToString("o"),
                    Hour = new DateTime(item.Year, item.Month, item.Day, item.Hour, 0, 0, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm"),
                    TotalInputTokens = item.TotalInputTokens,
                    TotalOutputTokens = item.TotalOutputTokens,
                    TotalCost = item.TotalCost,
                    ChatCount = item.ChatCount
                }).ToList();

                return Ok(stats);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch hourly token usage");
                return StatusCode(500, new { error = "Failed to fetch hourly token usage".Translate(), details = ex.Message });
            }
        }
    }
}
