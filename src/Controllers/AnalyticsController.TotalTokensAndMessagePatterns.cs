/*
 * Serves three analytics endpoints that total chat records bucketed by their UpdatedAt timestamp,
 * reading through the `_context` and `logger` that the partial class shares. The token endpoint
 * groups and sums in the database. It rebuilds UTC hour keys in memory, then walks every hour of
 * the requested range and fills gaps with zero rows. The two message-rate endpoints parse string
 * dates with the class's ParseDateRange helpers and load the matching chats. They group those
 * chats in memory by day of week or hour of day, then pad the result to a fixed 7 or 24 rows. Both
 * message endpoints answer with all-zero rows when nothing matches or when any exception is
 * thrown.
 */
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Linq;
using static Code.Extensions;

namespace Code.Controllers;

[ApiController]
[Route("api/analytics")]
public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// The range is half-open, so chats updated exactly at `end` are excluded. Grouping on the date
    /// parts gives one database group per clock hour, and each token sum is coalesced to 0 when it
    /// comes back null.
    /// </summary>
    [HttpGet("total-tokens-by-granularity")]
    public async Task<ActionResult<List<Models.Analytics.TotalTokensByGranularityData>>> GetTotalTokensByGranularity(
        [FromQuery] DateTime start,
        [FromQuery] DateTime end)
    {
        // Query data for the given period, grouped by hour
        var qryTokensRaw = await _context.Chats
            // Filter chats by date range
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            // Group by date and hour
            .GroupBy(c => new
            {
                Year = c.UpdatedAt.Year,
                Month = c.UpdatedAt.Month,
                Day = c.UpdatedAt.Day,
                Hour = c.UpdatedAt.Hour,
            })
            // Transform each group into our result format
            .Select(g => new
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                Hour = g.Key.Hour,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens) ?? 0,
                InputTokens = g.Sum(c => c.TotalInputTokens) ?? 0,
                OutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0
            })
            // Order by date
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // The UTC hour keys are built only after ToListAsync, so the DateTime constructor runs in
        // memory. The date parts are stamped as UTC no matter what Kind `start` and `end` had.
        var qryTokens = qryTokensRaw
            .Select(g => new Models.Analytics.TotalTokensByGranularityData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
                CacheTokens = g.CacheTokens,
                InputTokens = g.InputTokens,
                OutputTokens = g.OutputTokens
            })
            .ToList();


        // Fill in missing hours with zeros
        var filledData = new List<Models.Analytics.TotalTokensByGranularityData>();
        // Truncates `start` to its hour so the first bucket matches the grouped keys; for example,
        // 10:45 becomes 10:00. DateTime equality compares ticks only, so forcing Utc here does not
        // change which rows the lookup below finds.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        // Emits one row per hour until `end`. For example, start 10:45 and end 13:00 gives 10:00,
        // 11:00 and 12:00, while end 13:30 adds 13:00. Nothing caps the range, so the row count
        // grows with its length.
        while (currentHour < end)
        {
            // A linear search over the grouped rows, repeated once for each hour of the range.
            var existingData = qryTokens.FirstOrDefault(d => d.Hour == currentHour);
            filledData.Add(existingData ?? new Models.Analytics.TotalTokensByGranularityData
            {
                Hour = currentHour,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
            currentHour = currentHour.AddHours(1);
        }

        return Ok(filledData);
    }

    /// <summary>
    /// Unlike the token endpoint, this takes YYYY-MM-DD strings and returns seven rows, one per
    /// weekday, with message throughput.
    /// </summary>
    [HttpGet("messages-by-dow")]
    public async Task<ActionResult<List<Models.Analytics.DayOfWeekMessageData>>> GetMessagesByDayOfWeek(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // Parse and validate date range
            var dateRange = ParseDateRange(startDate, endDate);
            // A null result from ParseDateRange becomes a 400 response; this return sits inside
            // the try, so it is not replaced by the zero rows from the catch.
            if (!dateRange.HasValue)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
            }

            var (start, end) = dateRange.Value;

            // Query data for the given period, filtering out invalid data
            var qryData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end &&
                           c.MessageCount > 0 && c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // If no data found, return empty data for all days
            if (!qryData.Any())
            {
                // These zero rows keep Sunday-first order 0..6, unlike the Monday-first list
                // returned when data exists.
                var emptyResult = new List<Models.Analytics.DayOfWeekMessageData>();
                for (int i = 0; i < 7; i++)
                {
                    emptyResult.Add(new Models.Analytics.DayOfWeekMessageData
                    {
                        DayOfWeek = i,
                        AverageMessagesPerSecond = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(emptyResult);
            }

            // Process data in memory - simpler and more maintainable
            var qryDow = qryData
                .GroupBy(c => (int)c.UpdatedAt.DayOfWeek)
                .Select(g => new Models.Analytics.DayOfWeekMessageData
                {
                    DayOfWeek = g.Key,
                    TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    DataPoints = g.Count(),
                    AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? (double)g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / (double)g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // Fill in missing days with zero data (Sunday=0, Monday=1, etc.)
            var filledData = new List<Models.Analytics.DayOfWeekMessageData>();
            // Adds a zero row for any weekday with no chats, so exactly seven rows come out.
            for (int day = 0; day < 7; day++)
            {
                var existingData = qryDow.FirstOrDefault(d => d.DayOfWeek == day);
                filledData.Add(existingData ?? new Models.Analytics.DayOfWeekMessageData
                {
                    DayOfWeek = day,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by day of week starting with Monday (so Monday=0, Tuesday=1, ..., Sunday=6)
            filledData = filledData.OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek).ToList();

            // The list runs Monday through Saturday and then Sunday, because Sunday's key 0 was
            // sorted as 7. Each row still carries its .NET number, so Sunday's row keeps DayOfWeek
            // 0.
            return Ok(filledData);
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, is logged and then answered with 200 and
            // seven zero rows. Callers therefore see the same shape as for an empty period.
            logger.LogError(ex, "Failed to fetch messages by day of week data");
            // Return empty data on error as well
            var emptyResult = new List<Models.Analytics.DayOfWeekMessageData>();
            for (int i = 0; i < 7; i++)
            {
                emptyResult.Add(new Models.Analytics.DayOfWeekMessageData
                {
                    DayOfWeek = i,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }
            return Ok(emptyResult);
        }
    }

    /// <summary>
    /// Takes the same date strings as the weekday endpoint, but ParseDateRangeWithLimit rejects
    /// ranges longer than seven days.
    /// </summary>
    [HttpGet("messages-by-hod")]
    public async Task<ActionResult<List<Models.Analytics.HourOfDayMessageData>>> GetMessagesByHourOfDay(
        [FromQuery] string startDate,
        [FromQuery] string endDate)
    {
        try
        {
            // Parse and validate date range (limited to one week)
            var dateRange = ParseDateRangeWithLimit(startDate, endDate, maxDays: 7);
            // A rejected or oversized range returns 400 with the translated message, without
            // reaching the query.
            if (!dateRange.HasValue)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required, must be in YYYY-MM-DD format, and range must be 7 days or less.".Translate() });
            }

            var (start, end) = dateRange.Value;

            // Query data for the given period, filtering out invalid data
            var qryData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end &&
                           c.MessageCount > 0 && c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            // If no data found, return empty data for all hours
            if (!qryData.Any())
            {
                // Returns 24 zero rows, hours 0 through 23, when no chat in the range qualifies.
                var emptyResult = new List<Models.Analytics.HourOfDayMessageData>();
                for (int i = 0; i < 24; i++)
                {
                    emptyResult.Add(new Models.Analytics.HourOfDayMessageData
                    {
                        HourOfDay = i,
                        AverageMessagesPerSecond = 0,
                        TotalMessages = 0,
                        TotalProcessingTimeMs = 0,
                        DataPoints = 0
                    });
                }
                return Ok(emptyResult);
            }

            // Process data in memory - simpler and more maintainable
            var qryHod = qryData
                .GroupBy(c => c.UpdatedAt.Hour)
                .Select(g => new Models.Analytics.HourOfDayMessageData
                {
                    HourOfDay = g.Key,
                    TotalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0),
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                    DataPoints = g.Count(),
                    AverageMessagesPerSecond = g.Sum(c => c.TotalProcessingTimeMs) > 0
                        ? (double)g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / (double)g.Sum(c => c.TotalProcessingTimeMs)
                        : 0
                })
                .ToList();

            // Fill in missing hours with zero data (0-23)
            var filledData = new List<Models.Analytics.HourOfDayMessageData>();
            // Pads the result to exactly 24 rows by adding a zero row for each hour with no chats.
            for (int hour = 0; hour < 24; hour++)
            {
                var existingData = qryHod.FirstOrDefault(d => d.HourOfDay == hour);
                filledData.Add(existingData ?? new Models.Analytics.HourOfDayMessageData
                {
                    HourOfDay = hour,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by hour of day (00:00 to 23:00)
            filledData = filledData.OrderBy(d => d.HourOfDay).ToList();

            // The returned rows are ordered by HourOfDay, 0 through 23, with one row per hour.
            return Ok(filledData);
        }
        catch (Exception ex)
        {
            // Logs the exception and answers with 200 and 24 zero rows, the same shape as an empty
            // period.
            logger.LogError(ex, "Failed to fetch messages by hour of day data");
            // Return empty data on error as well
            var emptyResult = new List<Models.Analytics.HourOfDayMessageData>();
            for (int i = 0; i < 24; i++)
            {
                emptyResult.Add(new Models.Analytics.HourOfDayMessageData
                {
                    HourOfDay = i,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }
            return Ok(emptyResult);
        }
    }
}
