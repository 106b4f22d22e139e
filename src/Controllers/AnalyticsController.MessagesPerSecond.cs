using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Get messages per second grouped by hour of day for analyzing performance patterns throughout the day
    /// </summary>
    /// <param name="startDate">Start date (YYYY-MM-DD format)</param>
    /// <param name="endDate">End date (YYYY-MM-DD format)</param>
    /// <returns>Grouped data showing messages per second for each hour of the day (0-23)</returns>
    [HttpGet("messages-per-second-by-hour-of-day")]
    public async Task<ActionResult<List<HourOfDayMessageData>>> GetMessagesPerSecondByHourOfDay(string startDate, string endDate)
    {
        try
        {
            // A null result means a date is missing or unparsable, and the request is rejected
            // before any query runs.
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
            {
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });
            }

            var (start, end) = dateRange.Value;

            // The end bound is exclusive. Only chats with both a message count and a processing
            // time above zero are loaded, so every hour group that exists has a non-zero divisor
            // for its rate.
            var chats = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && c.MessageCount > 0 && c.TotalProcessingTimeMs > 0)
                .Select(c => new
                {
                    c.UpdatedAt,
                    c.MessageCount,
                    c.TotalProcessingTimeMs
                })
                .ToListAsync();

            if (!chats.Any())
            {
                // Return empty data for all 24 hours
                return Ok(Enumerable.Range(0, 24).Select(hour => new HourOfDayMessageData 
                {
                    Hour = hour,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                }).ToList());
            }

            // Group by hour of day (0-23) only, regardless of the date
            var hourOfDayData = chats
                .GroupBy(c => c.UpdatedAt.Hour)
                .Select(g => 
                {
                    var totalMessages = g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0);
                    // The hour's rate is total messages over total processing time, not a mean of
                    // per-chat rates. For example, 10 messages in 2000 ms plus 2 in 8000 ms gives
                    // 12 * 1000 / 10000 = 1.2 per second, not (5 + 0.25) / 2.
                    var totalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs);
                    var dataPoints = g.Count();
                    
                    // Calculate average messages per second for this hour across all days
                    var averageMessagesPerSecond = totalProcessingTimeMs > 0 ? 
                        g.Sum(c => c.MessageCount > 0 ? c.MessageCount : 0) * 1000.0 / g.Sum(c => c.TotalProcessingTimeMs) : 0;

                    return new HourOfDayMessageData
                    {
                        Hour = g.Key,
                        AverageMessagesPerSecond = averageMessagesPerSecond,
                        TotalMessages = totalMessages,
                        TotalProcessingTimeMs = totalProcessingTimeMs,
                        DataPoints = dataPoints
                    };
                })
                .ToList();

            // Ensure we have data for all 24 hours (0-23), even if no chats exist for some hours
            var allHours = new List<HourOfDayMessageData>();
            // The result always has exactly 24 entries, hours 0 to 23. Hours with no chats are
            // filled with zeros, matching the empty-result shape.
            for (int hour = 0; hour < 24; hour++)
            {
                var existingData = hourOfDayData.FirstOrDefault(h => h.Hour == hour);
                allHours.Add(existingData ?? new HourOfDayMessageData 
                {
                    Hour = hour,
                    AverageMessagesPerSecond = 0,
                    TotalMessages = 0,
                    TotalProcessingTimeMs = 0,
                    DataPoints = 0
                });
            }

            // Sort by hour (0-23)
            var sortedData = allHours.OrderBy(h => h.Hour).ToList();

            return Ok(sortedData);
        }
        catch (Exception ex)
        {
            // Any failure still answers 200 with 24 zero rows, so callers cannot tell an error
            // from an empty range. The cause is only in the log.
            logger.LogError(ex, "Failed to fetch messages by hour of day data");
            // Return empty data for all 24 hours on error
            var emptyData = Enumerable.Range(0, 24).Select(hour => new HourOfDayMessageData 
            {
                Hour = hour,
                AverageMessagesPerSecond = 0,
                TotalMessages = 0,
                TotalProcessingTimeMs = 0,
                DataPoints = 0
            }).ToList();
            return Ok(emptyData);
        }
    }
}
