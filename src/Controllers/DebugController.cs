/*
 * Exposes two read-only GET endpoints under api/debug that summarize stored chat data through the
 * injected database context. The first counts chat messages overall and for the last seven days,
 * and reports the oldest and newest message. The second loads chats from the last 24 hours and
 * totals their tokens and processing time for each clock hour in memory. Both catch any exception
 * and still answer with HTTP 200 carrying only an Error text, so callers must look for that field
 * rather than rely on the status code.
 */
using Code.Data;
using Code.Data.NHibernate;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Code.Controllers
{
    [ApiController]
    [Route("api/debug")]
    public class DebugController : ControllerBase
    {
        /// <summary>
        /// Both actions query this context's ChatMessages and Chats sets; it is assigned once in
        /// the constructor.
        /// </summary>
        private readonly CodeDbContext _context;

        public DebugController(CodeDbContext context)
        {
            _context = context;
        }

        [HttpGet("message-count")]
        public async Task<ActionResult<object>> GetMessageCount()
        {
            try
            {
                var totalMessages = await _context.ChatMessages.CountAsync();
                // Counts messages whose CreatedAt is at or after seven days before the current UTC
                // time.
                var recentMessages = await _context.ChatMessages.Where(m => m.CreatedAt >= DateTime.UtcNow.AddDays(-7)).CountAsync();
                // Each of these runs as its own query; on an empty table both return null, so the
                // dates and NewestMessage come out null while both counts are zero.
                var oldestMessage = await _context.ChatMessages.OrderBy(m => m.CreatedAt).FirstOrDefaultAsync();
                var newestMessage = await _context.ChatMessages.OrderByDescending(m => m.CreatedAt).FirstOrDefaultAsync();

                return Ok(new
                {
                    TotalMessages = totalMessages,
                    RecentMessages = recentMessages,
                    OldestMessageDate = oldestMessage?.CreatedAt,
                    NewestMessageDate = newestMessage?.CreatedAt,
                    NewestMessage = newestMessage != null ? new
                    {
                        Id = newestMessage.Id,
                        CreatedAt = newestMessage.CreatedAt,
                        ProcessingTimeMs = newestMessage.ProcessingTimeMs,
                        InputTokens = newestMessage.InputTokens,
                        OutputTokens = newestMessage.OutputTokens,
                        Cost = newestMessage.Cost
                    } : null
                });
            }
            catch (Exception)
            {
                // The exception's details are dropped and the status stays 200.
                return Ok(new { Error = "An error occurred while retrieving message counts." });
            }
        }

        /// <summary>
        /// Aggregates Chats rather than ChatMessages, so TotalMessages below counts chats.
        /// </summary>
        [HttpGet("hourly-test")]
        public async Task<ActionResult<object>> GetHourlyTest()
        {
            try
            {
                var currentTime = DateTime.UtcNow;
                // startDate, endDate and currentTime each read the clock separately, so they can
                // differ by a few ticks, and the filter includes both ends.
                var startDate = DateTime.UtcNow.AddDays(-1); // Last 24 hours
                var endDate = DateTime.UtcNow;

                // Get all chats of the last 24 hours
                var allMessages = await _context.Chats
                    .Where(c => c.CreatedAt >= startDate && c.CreatedAt <= endDate)
                    .Select(c => new
                    {
                        CreatedAt = c.CreatedAt,
                        TotalInputTokens = c.TotalInputTokens,
                        TotalOutputTokens = c.TotalOutputTokens,
                        TotalProcessingTimeMs = c.TotalProcessingTimeMs
                    })
                    .ToListAsync();

                // Group by hour in memory
                var hourlyData = allMessages
                    .GroupBy(c => new
                    {
                        Year = c.CreatedAt.Year,
                        Month = c.CreatedAt.Month,
                        Day = c.CreatedAt.Day,
                        Hour = c.CreatedAt.Hour
                    })
                    .Select(g => new
                    {
                        Year = g.Key.Year,
                        Month = g.Key.Month,
                        Day = g.Key.Day,
                        Hour = g.Key.Hour,
                        TotalTokens = g.Sum(c => c.TotalInputTokens + c.TotalOutputTokens),
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
                        Count = g.Count()
                    })
                    .OrderBy(d => d.Year).ThenBy(d => d.Month).ThenBy(d => d.Day).ThenBy(d => d.Hour)
                    .ToList();

                // Filter for non-empty hours
                var nonEmptyHours = hourlyData.Where(h => h.TotalTokens > 0).ToList();

                // hourlyData has a bucket only for hours with at least one chat, keyed by the
                // Year, Month, Day and Hour of CreatedAt; chats at 13:05 and 13:55 on the same day
                // share a bucket. A 24-hour window can touch up to 25 buckets, and NonEmptyHours
                // further drops buckets whose token sum is zero.
                return Ok(new
                {
                    CurrentServerTime = currentTime,
                    StartDate = startDate,
                    EndDate = endDate,
                    TotalMessages = allMessages.Count,
                    TotalHours = hourlyData.Count,
                    NonEmptyHours = nonEmptyHours,
                    HourlyBreakdown = hourlyData
                });
            }
            catch (Exception)
            {
                // As in the other action, the error text replaces all data and the status stays
                // 200.
                return Ok(new { Error = "An error occurred while retrieving hourly data." });
            }
        }
    }
}
