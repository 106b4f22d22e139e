/*
 * Serves two read-only analytics endpoints that report token throughput for chats whose UpdatedAt
 * falls in a requested date range, bucketed by weekday and by hour of day. Each action parses the
 * query dates and loads only chats with positive output tokens and processing time. It brings six
 * columns into memory, groups them there, and pads the result so every bucket appears exactly
 * once. Both actions use the controller's _context and logger fields. Every exception is logged
 * and answered with a zero-filled 200 response of the same shape, never with an error status.
 */
using System.Security.Claims;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Code.Controllers;

[ApiController]
[Route("api/analytics")]
public partial class AnalyticsController : ControllerBase
{
    /* ───────────────────────────── public API ───────────────────────────── */

    [HttpGet("tokens-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekTokenData>>> GetTokensByDayOfWeek(
        [FromQuery] string? startDate, [FromQuery] string? endDate)
    {
        // An exception from parsing, the query or the grouping lands in the catch below, so
        // callers get the same zero-filled 200 for a failure as for an empty range.
        try
        {
            var range = ParseDateRange(startDate, endDate);
            // A null range rejects the request with 400 before any database access; this is the
            // only non-200 outcome.
            if (range == null)
                return BadRequest(new { message = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

            // In the filter below, start is inclusive and end is exclusive, so adjacent ranges
            // never count a chat twice; chats without output tokens or timing are dropped, so each
            // chat that is kept adds positive time to its group.
            var (start, end) = range.Value;
            
            // First fetch the data, then group in memory
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && 
                           c.TotalOutputTokens > 0 && c.TotalProcessingTimeMs > 0) // Only successful chats
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalOutputTokens,
                    c.TotalInputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // Check if there's any data
            if (!chatData.Any())
            {
                // No data available - return empty data for all days with placeholder values
                var emptyDays = new List<DayOfWeekTokenData>();
                // Seven zero rows keyed 0–6 in DayOfWeek numbering (0 = Sunday), so the client
                // always receives a full week even with no data.
                for (int day = 0; day < 7; day++)
                {
                    emptyDays.Add(new DayOfWeekTokenData
                    {
                        DayOfWeek = day,
                        AverageTokensPerSecond = 0,
                        TotalTokens = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                // This list is in Sunday-first order, unlike the Monday-first order of the
                // populated path below.
                return Ok(emptyDays);
            }

            // Process the data in memory using LINQ
            var tokensByDay = chatData
                .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
                .Select(g => new DayOfWeekTokenData
                {
                    DayOfWeek = g.Key, // 0 = Sunday, 1 = Monday, etc.
                    TotalTokens = g.Sum(c => 
                        c.TotalInputTokens + c.TotalOutputTokens + 
                        c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    TotalMessages = g.Count(),
                    DataPoints = g.Count(),
                    AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0 
                        ? (double)g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // Ensure all 7 days are present (fill in missing days with zeros)
            var completeDays = new List<DayOfWeekTokenData>();
            // Grouping above uses the weekday of UpdatedAt as stored, with no time-zone conversion
            // here. AverageTokensPerSecond is total output tokens over total seconds, not a mean
            // of per-chat rates. Chats with 300 tokens in 1000 ms and 200 in 1500 ms give 500 ×
            // 1000 / 2500 = 200, whereas averaging their own rates would give about 216.7.
            // TotalTokens adds input, output, cache-read and cache-write tokens, while the rate
            // counts output tokens only. TotalMessages and DataPoints both hold the chat count.
            for (int day = 0; day < 7; day++)
            {
                // Each weekday key forms at most one group, so FirstOrDefault returns that group
                // or null.
                var existingDay = tokensByDay.FirstOrDefault(d => d.DayOfWeek == day);
                // Missing weekdays get a zero row, so the list always has seven entries.
                completeDays.Add(existingDay ?? new DayOfWeekTokenData 
                { 
                    DayOfWeek = day, 
                    AverageTokensPerSecond = 0, 
                    TotalTokens = 0, 
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by day of week, Monday first and Sunday last
            completeDays = completeDays.OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek).ToList();

            // Mapping Sunday (0) to 7 in the sort above puts the keys in the order 1, 2, 3, 4, 5,
            // 6, 0, which is Monday through Sunday.
            return Ok(completeDays);
        }
        catch (Exception ex)
        {
            // The failure is logged here because the response itself carries no sign of it.
            logger.LogError(ex, "Failed to fetch tokens by day of week data");
            
            // Return empty data instead of error to handle missing data gracefully
            var emptyDays = new List<DayOfWeekTokenData>();
            // The same zero-filled, Sunday-first week as the empty-data path.
            for (int day = 0; day < 7; day++)
            {
                emptyDays.Add(new DayOfWeekTokenData
                {
                    DayOfWeek = day,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }
            return Ok(emptyDays);
        }
    }

    /// <summary>
    /// Mirrors the weekday endpoint step for step, but buckets on UpdatedAt.Hour (0–23) as stored
    /// and keeps natural hour order.
    /// </summary>
    [HttpGet("tokens-by-hour-of-day")]
    public async Task<ActionResult<List<HourOfDayTokenData>>> GetTokensByHourOfDay(
        [FromQuery] string? startDate, [FromQuery] string? endDate)
    {
        try
        {
            var range = ParseDateRange(startDate, endDate);
            // Same 400 response, again sent before any query runs.
            if (range == null)
                return BadRequest(new { message = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

            var (start, end) = range.Value;
            
            // First fetch the data, then group in memory
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && 
                           c.TotalOutputTokens > 0 && c.TotalProcessingTimeMs > 0) // Only successful chats
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.TotalOutputTokens,
                    c.TotalInputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // Check if there's any data
            if (!chatData.Any())
            {
                // No data available - return empty data for all hours with placeholder values
                var emptyHours = new List<HourOfDayTokenData>();
                // Twenty-four zero rows, hours 0–23, so charts always get a full day.
                for (int hour = 0; hour < 24; hour++)
                {
                    emptyHours.Add(new HourOfDayTokenData
                    {
                        Hour = hour,
                        AverageTokensPerSecond = 0,
                        TotalTokens = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(emptyHours);
            }

            // Process the data in memory using LINQ
            var tokensByHour = chatData
                .GroupBy(c => c.UpdatedAt.Hour)
                .Select(g => new HourOfDayTokenData
                {
                    Hour = g.Key,
                    TotalTokens = g.Sum(c => 
                        c.TotalInputTokens + c.TotalOutputTokens + 
                        c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    TotalMessages = g.Count(),
                    DataPoints = g.Count(),
                    AverageTokensPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0 
                        ? (double)g.Sum(c => c.TotalOutputTokens) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // Ensure all 24 hours are present (fill in missing hours with zeros)
            var completeHours = new List<HourOfDayTokenData>();
            // Hours with no chats get zero rows. An hour holding two chats with 400 output tokens
            // over 2000 ms in total reports 400 × 1000 / 2000 = 200 tokens per second.
            for (int hour = 0; hour < 24; hour++)
            {
                // Each hour key forms at most one group, so this returns that group or null.
                var existingHour = tokensByHour.FirstOrDefault(h => h.Hour == hour);
                completeHours.Add(existingHour ?? new HourOfDayTokenData 
                { 
                    Hour = hour, 
                    AverageTokensPerSecond = 0, 
                    TotalTokens = 0, 
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by hour (0-23)
            completeHours = completeHours.OrderBy(h => h.Hour).ToList();

            return Ok(completeHours);
        }
        catch (Exception ex)
        {
            // The failure is logged here because the zero-filled reply below hides it from the
            // caller.
            logger.LogError(ex, "Failed to fetch tokens by hour of day data");
            
            // Return empty data instead of error to handle missing data gracefully
            var emptyHours = new List<HourOfDayTokenData>();
            // The same 24 zero rows as the empty-data path, in hour order.
            for (int hour = 0; hour < 24; hour++)
            {
                emptyHours.Add(new HourOfDayTokenData
                {
                    Hour = hour,
                    AverageTokensPerSecond = 0,
                    TotalTokens = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }
            return Ok(emptyHours);
        }
    }
}
