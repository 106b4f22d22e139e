using Microsoft.AspNetCore.Mvc;
using Code.Data;
using Code.Models.Analytics;
using NHibernate.Linq;
using Microsoft.Extensions.Logging;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{

    /// <summary>
    /// Retrieves aggregated analytics data grouped by hour for a given date range
    /// </summary>
    /// <param name="start">Start of the range (inclusive)</param>
    /// <param name="end">End of the range (exclusive)</param>
    /// <returns>Hourly aggregated analytics data with gaps filled</returns>
    private async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessagesAnalytics(DateTime start, DateTime end)
    {
        // Group by hour (UTC) and aggregate in the database - calculate totals for each hour
        var groupedData = await _context.Chats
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
                TotalMessages = g.Sum(c => (long?)c.MessageCount) ?? 0L,
                TotalProcessingTimeMs = g.Sum(c => (long?)c.TotalProcessingTimeMs) ?? 0L,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ThenBy(g => g.Hour)
            .ToListAsync();

        // The hour timestamp is rebuilt in memory from the grouped parts. Hours without rows are
        // absent here and get zeros below.
        var aggregatedData = groupedData.Select(g => new HourlyMessageData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc),
            TotalMessages = g.TotalMessages,
            TotalProcessingTimeMs = g.TotalProcessingTimeMs,
            MessageCount = g.MessageCount
        }).ToList();

        // Fill gaps - create records for all hours in the range, even if no data
        var filledData = new List<HourlyMessageData>();
        // Rounds start down to its hour, so a start of 09:37 makes 09:00 the first bucket. Kind is
        // set to Utc whatever start's Kind was.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        // The end bound is exclusive, so an end of 12:00 makes 11:00 the last bucket, while an end
        // of 12:30 also adds 12:00. If start is not before end, the result is an empty list.
        while (currentHour < end)
        {
            // DateTime equality compares ticks only, so a Kind mismatch cannot hide a bucket. This
            // scans the whole list once per hour of the range.
            var existing = aggregatedData.FirstOrDefault(d => d.Hour == currentHour);
            filledData.Add(existing ?? new HourlyMessageData
            {
                Hour = currentHour,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            // AddHours preserves DateTimeKind.Utc when the base DateTime is UTC
            currentHour = currentHour.AddHours(1);
        }

        return Ok(filledData);
    }

    /// <summary>
    /// Retrieves hourly token analytics data based on UpdatedAt
    /// </summary>
    /// <param name="startDate">Start date in YYYY-MM-DD format (inclusive)</param>
    /// <param name="endDate">End date in YYYY-MM-DD format (inclusive)</param>
    /// <returns>Hourly aggregated token analytics data with gaps filled</returns>
    [HttpGet("hourly-tokens")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokensAnalytics(
        [FromQuery] string? startDate,
        [FromQuery] string? endDate)
    {
        try
        {
            // Validate and parse dates
            var dateRange = ParseDateRange(startDate, endDate);

            // A null result from ParseDateRange is answered with 400.
            if (!dateRange.HasValue)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
            }

            var (start, end) = dateRange.Value;

            // Every matching row is loaded and then grouped in memory, so memory use grows with
            // the number of chats in the range.
            var groupedData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .Select(c => new { c.UpdatedAt, c.TotalInputTokens, c.TotalOutputTokens, c.TotalProcessingTimeMs })
                .ToListAsync();

            var aggregatedData = groupedData
                .GroupBy(c => new
                {
                    Year = c.UpdatedAt.Year,
                    Month = c.UpdatedAt.Month,
                    Day = c.UpdatedAt.Day,
                    Hour = c.UpdatedAt.Hour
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

            // Fill gaps - create records for all hours in the range, even if no data
            var filledData = new List<HourlyTokenData>();
            // Uses the same hour rounding and exclusive end as the message series, so both return
            // the same hour buckets for one range.
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

            while (currentHour < end)
            {
                // Check by comparing DateTime only (ignoring Kind)
                var existing = aggregatedData.FirstOrDefault(d => d.Hour == currentHour);
                filledData.Add(existing ?? new HourlyTokenData
                {
                    Hour = currentHour,
                    TotalTokens = 0,
                    TotalInputTokens = 0,
                    TotalOutputTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
                // AddHours preserves DateTimeKind.Utc when the base DateTime is UTC
                currentHour = currentHour.AddHours(1);
            }

            return Ok(filledData);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch hourly tokens data");
            // Any failure, including an error while parsing the dates, returns 200 with an empty
            // list rather than an error status.
            return Ok(new List<HourlyTokenData>());
        }
    }

}
