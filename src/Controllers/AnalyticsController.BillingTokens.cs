/*
 * Two billing endpoints total chat token usage per clock hour within the half-open range [start,
 * end). The hourly endpoint groups chats by the hour of UpdatedAt and sums output tokens and
 * processing time. It then pads the series so every hour from start's hour up to end appears, with
 * zero entries where no chat fell. The by-granularity endpoint groups by the hour of CreatedAt and
 * returns input plus output tokens, but only for hours that contain chats.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    [HttpGet("billing/tokens/hourly")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens(DateTime start, DateTime end)
    {
        // Casting to long? makes Sum give null for a group with no values, and ?? 0 turns that
        // into zero. The year/month/day/hour key drops minutes, so each row is one clock hour.
        var rawData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new
            {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month,
                Day = c.UpdatedAt.Day,
                Hour = c.UpdatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                TotalOutputTokens = g.Sum(c => (long?)c.TotalOutputTokens) ?? 0,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // TotalTokens is filled with output tokens only, the same value as TotalOutputTokens.
        var result = rawData.Select(g => new HourlyTokenData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalTokens = g.TotalOutputTokens,
            TotalOutputTokens = g.TotalOutputTokens,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Ensure all hours between start and end are included
        var fullResult = new List<HourlyTokenData>();
        // Start is cut down to its hour. For example, start 10:45 and end 13:00 yields 10:00,
        // 11:00 and 12:00, and 13:00 is left out because the loop requires currentHour < end.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        while (currentHour < end)
        {
            // DateTime equality compares ticks and ignores Kind. This search scans the whole list
            // once for each hour.
            var existing = result.FirstOrDefault(r => r.Hour == currentHour);
            // Filler entries leave TotalOutputTokens at its default value.
            fullResult.Add(existing ?? new HourlyTokenData
            {
                Hour = currentHour,
                TotalTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentHour = currentHour.AddHours(1);
        }

        return Ok(fullResult);
    }

    [HttpGet("billing/tokens/by-granularity")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByGranularity(DateTime start, DateTime end)
    {
        // This filters on CreatedAt rather than UpdatedAt, so one chat can fall in different hours
        // in the two endpoints.
        var query = _context.Chats
            .Where(c => c.CreatedAt >= start && c.CreatedAt < end);
        
        var rawData = await query
            .GroupBy(c => new
            {
                Year = c.CreatedAt.Year,
                Month = c.CreatedAt.Month,
                Day = c.CreatedAt.Day,
                Hour = c.CreatedAt.Hour
            })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                g.Key.Hour,
                TotalInputTokens = g.Sum(c => (long?)c.TotalInputTokens) ?? 0,
                TotalOutputTokens = g.Sum(c => (long?)c.TotalOutputTokens) ?? 0,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();
        
        var result = new List<TotalTokensByGranularityData>();
        
        foreach (var row in rawData)
        {
            // OccurredOn has Unspecified kind, while the hourly endpoint uses Utc. Hours without
            // chats are absent here rather than returned as zero.
            result.Add(new TotalTokensByGranularityData
            {
                OccurredOn = new DateTime(row.Year, row.Month, row.Day, row.Hour, 0, 0),
                TotalTokens = row.TotalInputTokens + row.TotalOutputTokens
            });
        }
        
        return Ok(result);
    }
}
