using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController
{
    /// <summary>
    /// Tokens of the chats updated in the range, by hour of the day (all 24 hours): all token kinds, and output
    /// tokens per second of processing time. Only chats with output tokens and processing time count.
    /// </summary>
    private async Task<ActionResult<List<HourOfDayTokenData>>> GetTokensByHourOfDayData(DateTime start, DateTime end)
    {
        // Chats without output tokens or processing time are left out, so these totals can be
        // lower than those of other endpoints for the same range.
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && c.TotalOutputTokens > 0 && c.TotalProcessingTimeMs > 0)
            .ToListAsync();

        return Ok(Enumerable.Range(0, 24).Select(hour =>
        {
            var hourChats = chats.Where(c => c.UpdatedAt.Hour == hour).ToList();
            var processingTimeMs = hourChats.Sum(c => c.TotalProcessingTimeMs);
            return new HourOfDayTokenData
            {
                Hour = hour,
                TotalTokens = hourChats.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                TotalProcessingTimeMs = processingTimeMs,
                TotalMessages = hourChats.Count,
                DataPoints = hourChats.Count,
                AverageTokensPerSecond = processingTimeMs > 0 ? hourChats.Sum(c => c.TotalOutputTokens) * 1000.0 / processingTimeMs : 0
            };
        }).ToList());
    }

    /// <summary>
    /// Tokens of the chats updated in the range, by day of the week (all 7 days, Monday first), figured as in
    /// <see cref="GetTokensByHourOfDayData"/>.
    /// </summary>
    private async Task<ActionResult<List<DayOfWeekTokenData>>> GetTokensByDayOfWeekData(DateTime start, DateTime end)
    {
        var chats = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end && c.TotalOutputTokens > 0 && c.TotalProcessingTimeMs > 0)
            .ToListAsync();

        return Ok(Enumerable.Range(0, 7).Select(day =>
        {
            // DayOfWeek numbers Sunday as 0, so day 0 here is Sunday.
            var dayChats = chats.Where(c => (int)c.UpdatedAt.DayOfWeek == day).ToList();
            var processingTimeMs = dayChats.Sum(c => c.TotalProcessingTimeMs);
            return new DayOfWeekTokenData
            {
                DayOfWeek = day,
                TotalTokens = dayChats.Sum(c => c.TotalInputTokens + c.TotalOutputTokens + c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                TotalProcessingTimeMs = processingTimeMs,
                TotalMessages = dayChats.Count,
                DataPoints = dayChats.Count,
                AverageTokensPerSecond = processingTimeMs > 0 ? dayChats.Sum(c => c.TotalOutputTokens) * 1000.0 / processingTimeMs : 0
            };
        }).OrderBy(d => d.DayOfWeek == 0 ? 7 : d.DayOfWeek).ToList());
    }
}
