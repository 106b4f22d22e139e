/*
 * Builds a per-day activity series for a date range: message counts, messages with tool calls,
 * cost and token totals, joined with the number of chats per day. Two grouped database queries
 * run, then chat counts are matched to message days in memory by (year, month, day). Only days
 * that have messages appear; a day with chats but no messages is left out.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Code.Data;
using NHibernate;
using NHibernate.Linq;
using Code.Models.Analytics;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    public async Task<ActionResult<List<ActivityDataPoint>>> GetActivityData(
        string? startDate, string? endDate)
    {
        try
        {
            // A null range means the parameters were rejected; the end bound is exclusive in both
            // queries below.
            var range = ParseDateRange(startDate, endDate);
            if (range == null)
                return BadRequest(new { message = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

            var (start, end) = range.Value;

            // Tools counts messages with a non-empty ToolCalls array, not individual calls;
            // CacheTokens adds read and write cache tokens.
            var toolCallsData = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .GroupBy(m => new { m.CreatedAt.Year, m.CreatedAt.Month, m.CreatedAt.Day })
                .Select(g => new
                {
                    g.Key.Year,
                    g.Key.Month,
                    g.Key.Day,
                    Messages = g.Count(),
                    Tools = g.Count(m => m.ToolCalls != null && m.ToolCalls.Length > 0),
                    Cost = g.Sum(m => m.Cost),
                    InputTokens = g.Sum(m => m.InputTokens),
                    OutputTokens = g.Sum(m => m.OutputTokens),
                    CacheTokens = g.Sum(m => m.CacheReadTokens) + g.Sum(m => m.CacheWriteTokens)
                })
                .ToListAsync();

            // Chats are bucketed by UpdatedAt, not by when their messages were created.
            var chatGroups = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
                .Select(g => new { g.Key.Year, g.Key.Month, g.Key.Day, Count = g.Count() })
                .ToListAsync();

            // Each key appears once because the query grouped on the same triple, so ToDictionary
            // cannot hit a duplicate.
            var chatLookup = chatGroups.ToDictionary(c => (c.Year, c.Month, c.Day));

            var result = toolCallsData
                .OrderBy(d => d.Year).ThenBy(d => d.Month).ThenBy(d => d.Day)
                .Select(d =>
                {
                    var hasChats = chatLookup.TryGetValue((d.Year, d.Month, d.Day), out var chatData);

                    return new ActivityDataPoint
                    {
                        Date = $"{d.Year:D4}-{d.Month:D2}-{d.Day:D2}",
                        Messages = d.Messages,
                        Chats = hasChats ? chatData!.Count : 0,
                        Tools = d.Tools,
                        Cost = d.Cost,
                        Tokens = d.InputTokens + d.OutputTokens + d.CacheTokens
                    };
                })
                .ToList();

            return Ok(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch activity data");
            // The response carries the raw exception message alongside the translated text.
            return StatusCode(500, new { message = "Failed to fetch activity data".Translate(), error = ex.Message });
        }
    }
}
