/*
 * Two analytics GET endpoints read from the injected database context and return lists for
 * charting. The hourly endpoint loads messages between two UTC dates and counts them into 24
 * hour-of-day buckets, splitting each count by the category the classifier assigns to the message
 * text. The token endpoint has the database group chats by the calendar day of their UpdatedAt and
 * sum their token columns. It then walks day by day from the start date so that days with no chats
 * still appear with zero counts. The two endpoints share no state besides the context and need no
 * call order.
 */
using Code.Data;
using Code.Models;
using Code.Models.Analytics;
using Code.Services;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

[ApiController]
[Route("api/analytics")]
public partial class AnalyticsController(CyririoDbContext context) : ControllerBase
{
    private readonly CyririoDbContext _context = context;

    [HttpGet("hourly-messages")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetMessagesPerHour(string startDate, string endDate)
    {
        // Parse dates, assuming they're in UTC ("yyyy-MM-dd" or ISO 8601)
        if (!DateTime.TryParse(startDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var start))
        {
            return BadRequest("Invalid startDate format.");
        }
        
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text that has an offset to UTC, so both bounds compare against CreatedAt on one basis.
        if (!DateTime.TryParse(endDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var end))
        {
            return BadRequest("Invalid endDate format.");
        }

        // Set end to end of day for inclusive range
        end = end.Date.AddDays(1).AddTicks(-1);

        // Fetch all messages in the range (no timezone offset)
        var messages = await _context.Messages
            .Where(m => m.CreatedAt >= start && m.CreatedAt <= end)
            .Select(m => new { m.CreatedAt, m.Content })
            .ToListAsync();

        // Define hour segments in UTC
        var hourlyData = new List<HourlyMessageData>();
        // All 24 buckets are made up front so that quiet hours still appear with zero counts, and
        // so that a bucket's list index equals its hour, which lets CreatedAt.Hour (0–23) index
        // the list directly.
        for (var hour = 0; hour < 24; hour++)
        {
            hourlyData.Add(new HourlyMessageData(hour));
        }

        // Aggregate messages by hour and category
        foreach (var message in messages)
        {
            var hour = message.CreatedAt.Hour;
            var segment = hourlyData[hour];
            var category = MessageClassifier.Classify(message.Content);

            segment.TotalCount++;
            // A category with no case below still raises TotalCount, so TotalCount can exceed the
            // sum of the per-category counts.
            switch (category)
            {
                case MessageClassifier.Category.Codebase:
                    segment.CodebaseCount++;
                    break;
                case MessageClassifier.Category.Chat:
                    segment.ChatCount++;
                    break;
                case MessageClassifier.Category.Exception:
                    segment.ExceptionCount++;
                    break;
                case MessageClassifier.Category.Memory:
                    segment.MemoryCount++;
                    break;
                case MessageClassifier.Category.File:
                    segment.FileCount++;
                    break;
            }
        }

        return Ok(hourlyData);
    }

    /// <summary>
    /// Unlike the hourly endpoint, end is used as given and is exclusive, so an end at midnight
    /// leaves that day out.
    /// </summary>
    [HttpGet("totalTokens")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByGranularity(DateTime start, DateTime end)
    {
        // Execute grouping in the database, transforming Chats to DTOs
        var result = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens) ?? 0,
                InputTokens = g.Sum(c => c.TotalInputTokens) ?? 0,
                OutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ToListAsync();

        // Convert to TotalTokensByGranularityData for client-side compatibility
        var dailyData = result.Select(g => new TotalTokensByGranularityData
        {
            Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
            CacheTokens = g.CacheTokens,
            InputTokens = g.InputTokens,
            OutputTokens = g.OutputTokens
        }).ToList();

        // Ensure all days in the range are included
        var completeData = new List<TotalTokensByGranularityData>();
        // The walk starts at midnight of start's day, even when start has a time of day, and runs
        // while the day is before end; for example, a start at 10:00 on one day and an end at
        // midnight two days later yields exactly two entries.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            // The lookup matches on the exact midnight timestamp the grouped rows were given; a
            // day with no chats gets an entry whose three token counts are zero.
            completeData.Add(dailyData.FirstOrDefault(kvp => kvp.Hour == currentDay) ?? new()
            {
                Hour = currentDay,
                CacheTokens = 0,
                InputTokens = 0,
                OutputTokens = 0
            });
            currentDay = currentDay.AddDays(1);
        }

        return Ok(completeData);
    }
}
