/*
 * Builds gap-free, time-bucketed series of chat statistics from the relational chat store. Each
 * builder loads into memory every chat whose UpdatedAt lies in the half-open range [start, end).
 * It groups those chats by calendar hour, day, Monday-based week or month and sums the wanted
 * field. It then walks bucket by bucket from the bucket holding start up to end, adding a zero
 * entry wherever no chat fell. The commits endpoint validates the range through ParseDateRange and
 * picks a builder from the granularity text, so its series are ordered oldest first.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.Models;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Produces one entry per calendar month, from start's month through the month containing end.
    /// Prompts are summed and chats counted from chats grouped by UpdatedAt, while messages come
    /// from a separate query grouped by CreatedAt. Because the two sources are filtered by
    /// different timestamps, a month can show messages but no chats.
    /// </summary>
    private async Task<ActionResult<List<HourlyPromptsData>>> GetMonthlyPromptsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        // Messages are loaded once for the whole range and counted per month in memory, both for
        // months that have chats and for the zero-filled months below.
        var messageData = await _context.ChatMessages
            .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
            .ToListAsync();

        var rawMonthlyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new HourlyPromptsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                Prompts = g.Sum(c => c.Prompts),
                Messages = messageData.Count(m => m.CreatedAt.Year == g.Key.Year && m.CreatedAt.Month == g.Key.Month),
                Chats = g.Count()
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var rawDataByMonth = new List<HourlyPromptsData>();

        // The walk starts on the first of start's month, so a mid-month start still gets an entry
        // labelled with the first of that month. A start in the middle of one month and an end a
        // few days into the second month after it give three entries.
        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var data = rawMonthlyData.FirstOrDefault(d => d.Hour.Year == currentMonth.Year && d.Hour.Month == currentMonth.Month);
            // A month with no chats still reports its message count, so Messages can be non-zero
            // while Prompts and Chats are zero.
            rawDataByMonth.Add(data ?? new HourlyPromptsData
            {
                Hour = currentMonth,
                Prompts = 0,
                Messages = messageData.Count(m => m.CreatedAt.Year == currentMonth.Year && m.CreatedAt.Month == currentMonth.Month),
                Chats = 0
            });
            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(rawDataByMonth);
    }

    /// <summary>
    /// The granularity value is matched without regard to case, and any value other than hourly,
    /// daily, weekly or monthly falls back to the daily series.
    /// </summary>
    [HttpGet("commits-by-granularity")]
    public async Task<ActionResult<List<HourlyCommitsData>>> GetCommitsByGranularity(
        [FromQuery] string granularity, 
        [FromQuery] string startDate, 
        [FromQuery] string endDate)
    {
        try
        {
            // A null range means a date string was missing or unparsable, or start was not before
            // the adjusted end; it yields 400 before any query runs.
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
                return BadRequest(new { error = "Invalid date range".Translate() });

            var (start, end) = dateRange.Value;

            return granularity.ToLower() switch
            {
                "hourly" => await GetHourlyCommitsDataGranular(start, end),
                "daily" => await GetDailyCommitsData(start, end),
                "weekly" => await GetWeeklyCommitsData(start, end),
                "monthly" => await GetMonthlyCommitsData(start, end),
                _ => await GetDailyCommitsData(start, end)
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged and answered with status 200 and an empty list, so the caller
            // sees an empty series instead of an error status.
            logger.LogError(ex, "Failed to fetch commits by granularity");
            return Ok(new List<HourlyCommitsData>());
        }
    }

    /// <summary>
    /// Groups by the year, month, day and hour of UpdatedAt, so minutes and seconds are dropped: a
    /// chat at 14:37 counts toward the 14:00 bucket.
    /// </summary>
    private async Task<ActionResult<List<HourlyCommitsData>>> GetHourlyCommitsDataGranular(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var rawHourlyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var rawDataByHour = new List<HourlyCommitsData>();

        // Truncating start to the hour keeps the walk aligned with the group keys: a start at
        // 09:45 and an end at 12:10 give buckets 09:00, 10:00, 11:00 and 12:00.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        while (currentHour < end)
        {
            var data = rawHourlyData.FirstOrDefault(d => 
                d.Hour.Year == currentHour.Year && 
                d.Hour.Month == currentHour.Month && 
                d.Hour.Day == currentHour.Day && 
                d.Hour.Hour == currentHour.Hour);
            
            rawDataByHour.Add(data ?? new HourlyCommitsData
            {
                Hour = currentHour,
                Commits = 0
            });
            
            currentHour = currentHour.AddHours(1);
        }

        return Ok(rawDataByHour);
    }

    /// <summary>
    /// Works like the hourly series but with one entry per calendar day, starting from start's day;
    /// the time of day is dropped both from chat timestamps and from start.
    /// </summary>
    private async Task<ActionResult<List<HourlyCommitsData>>> GetDailyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var rawDailyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var rawDataByDay = new List<HourlyCommitsData>();

        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            var data = rawDailyData.FirstOrDefault(d => 
                d.Hour.Year == currentDay.Year && 
                d.Hour.Month == currentDay.Month && 
                d.Hour.Day == currentDay.Day);
            
            rawDataByDay.Add(data ?? new HourlyCommitsData
            {
                Hour = currentDay,
                Commits = 0
            });
            
            currentDay = currentDay.AddDays(1);
        }

        return Ok(rawDataByDay);
    }

    /// <summary>
    /// Weeks run Monday to Sunday through GetStartOfWeek, and each entry is labelled with that
    /// Monday at midnight.
    /// </summary>
    private async Task<ActionResult<List<HourlyCommitsData>>> GetWeeklyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var rawWeeklyData = chatData
            .GroupBy(c => GetStartOfWeek(c.UpdatedAt))
            .Select(g => new HourlyCommitsData
            {
                Hour = g.Key,
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var rawDataByWeek = new List<HourlyCommitsData>();

        // The first bucket's Monday can fall before start, and only chats from start onward were
        // loaded, so the first week holds a partial total. A Thursday start gives a first bucket
        // labelled with the preceding Monday, then one entry every seven days while the Monday is
        // before end.
        var currentWeek = GetStartOfWeek(start);
        while (currentWeek < end)
        {
            var data = rawWeeklyData.FirstOrDefault(d => 
                d.Hour.Year == currentWeek.Year && 
                d.Hour.Month == currentWeek.Month && 
                d.Hour.Day == currentWeek.Day);
            
            rawDataByWeek.Add(data ?? new HourlyCommitsData
            {
                Hour = currentWeek,
                Commits = 0
            });
            
            currentWeek = currentWeek.AddDays(7);
        }

        return Ok(rawDataByWeek);
    }

    /// <summary>
    /// Sums Commits per calendar month. Adding a month to the first of a month lands on the first
    /// of the next month, so the walk's labels stay aligned with the group keys.
    /// </summary>
    private async Task<ActionResult<List<HourlyCommitsData>>> GetMonthlyCommitsData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();

        var rawMonthlyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new HourlyCommitsData
            {
                Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                Commits = g.Sum(c => c.Commits)
            })
            .OrderBy(d => d.Hour)
            .ToList();

        var rawDataByMonth = new List<HourlyCommitsData>();

        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var data = rawMonthlyData.FirstOrDefault(d => 
                d.Hour.Year == currentMonth.Year && 
                d.Hour.Month == currentMonth.Month);
            
            rawDataByMonth.Add(data ?? new HourlyCommitsData
            {
                Hour = currentMonth,
                Commits = 0
            });
            
            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(rawDataByMonth);
    }

    /// <summary>
    /// In this monthly token series, TotalTokens is filled from the output-token sum alone, and
    /// MessageCount holds the number of chats updated in the month.
    /// </summary>
    private async Task<ActionResult<List<HourlyTokenData>>> GetMonthlyTokensData(DateTime start, DateTime end)
    {
        var chatData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .ToListAsync();
        
        var rawMonthlyData = chatData
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month })
            .Select(g => new
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ToList();

        var dataByMonth = rawMonthlyData
            .Select(g => new HourlyTokenData
            {
                Hour = new DateTime(g.Year, g.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                TotalTokens = g.TotalOutputTokens,
                TotalOutputTokens = g.TotalOutputTokens,
                TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                MessageCount = g.MessageCount
            })
            .ToList();

        var rawDataByMonth = new List<HourlyTokenData>();

        var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        while (currentMonth < end)
        {
            var data = dataByMonth.FirstOrDefault(d =>
                d.Hour.Year == currentMonth.Year &&
                d.Hour.Month == currentMonth.Month);

            // Months without chats become all-zero entries labelled with the first of the month.
            rawDataByMonth.Add(data ?? new HourlyTokenData
            {
                Hour = currentMonth,
                TotalTokens = 0,
                TotalOutputTokens = 0,
                TotalProcessingTimeMs = 0,
                MessageCount = 0
            });
            currentMonth = currentMonth.AddMonths(1);
        }

        return Ok(rawDataByMonth);
    }
}
