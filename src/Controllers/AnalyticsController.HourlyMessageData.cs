/*
 * Returns one row per calendar day between start and end, despite the hourly route and the Hour
 * field name. Chats whose UpdatedAt falls in that range are grouped and summed by the database.
 * The per-day results are then laid over a complete day sequence, so days with no activity still
 * appear with zero totals.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{

    [HttpGet("hourly")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessageData(
        [FromQuery] DateTime start,
        [FromQuery] DateTime end)
    {
        // The filter is half-open, [start, end). A group sum is cast to long? and falls back to
        // zero if it is null. MessageCount counts chats, not messages.
        var query = _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new 
            { 
                g.Key.Year, 
                g.Key.Month, 
                g.Key.Day, 
                TotalMessages = g.Sum(c => (long?)c.MessageCount) ?? 0L, 
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L, 
                MessageCount = g.Count() 
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month).ThenBy(g => g.Day);

        var results = await query.ToListAsync();

        var dailyStats = results.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Fill in missing days
        var allDays = new List<HourlyMessageData>();
        // The walk starts at midnight of start's day. For example, a start of 10:00 on day 0 and
        // an end of 09:00 on day 2 yields rows for days 0, 1 and 2.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            // A queried row's Hour is also midnight, so a day that has data matches exactly.
            var existing = dailyStats.FirstOrDefault(d => d.Hour == currentDay);
            allDays.Add(existing ?? new HourlyMessageData 
            { 
                Hour = currentDay,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentDay = currentDay.AddDays(1);
        }

        return Ok(allDays);
    }
}
