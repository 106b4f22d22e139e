/*
 * Serves GET api/analytics/overview, which totals chat costs, tokens, processing time, prompts and
 * commits plus message and tool-call counts over a date range. The range comes from
 * ParseDateRange, and a null result is answered with 400 before any query runs. One grouped
 * aggregate query covers chats by UpdatedAt, and two count queries cover messages by CreatedAt.
 * Their results are merged into an AnalyticsOverview, with zeros standing in when nothing matched.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

[ApiController]
[Route("api/analytics")]
public partial class AnalyticsController : ControllerBase
{
    /// <summary>
    /// Retrieves analytics overview for a date range
    /// </summary>
    [HttpGet("overview")]
    public async Task<ActionResult<AnalyticsOverview>> GetAnalyticsOverview(
        [FromQuery] string? startDate,
        [FromQuery] string? endDate)
    {
        // Any exception thrown by parsing or by the three queries is caught below and turned into
        // a 500 response.
        try
        {
            var dateRange = ParseDateRange(startDate, endDate);
            if (dateRange == null)
                return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

            // Both filters below treat the range as half-open: start is included and end is
            // excluded, so a row stamped exactly at end is not counted.
            var (start, end) = dateRange.Value;

            // Aggregate chat metrics within the date range
            var chatMetrics = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    TotalChats = (long)g.Count(),
                    TotalCost = g.Sum(c => c.TotalCost) ?? 0.0,
                    TotalInputCost = g.Sum(c => c.TotalInputCost) ?? 0.0,
                    TotalOutputCost = g.Sum(c => c.TotalOutputCost) ?? 0.0,
                    TotalCacheWriteCost = g.Sum(c => c.TotalCacheWriteCost) ?? 0.0,
                    TotalCacheReadCost = g.Sum(c => c.TotalCacheReadCost) ?? 0.0,
                    TotalInputTokens = g.Sum(c => c.TotalInputTokens) ?? 0L,
                    TotalOutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0L,
                    TotalCacheReadTokens = g.Sum(c => c.TotalCacheReadTokens) ?? 0L,
                    TotalCacheWriteTokens = g.Sum(c => c.TotalCacheWriteTokens) ?? 0L,
                    TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0L,
                    TotalPrompts = g.Sum(c => c.Prompts) ?? 0L,
                    TotalCommits = g.Sum(c => (long?)c.Commits) ?? 0L
                })
                .FirstOrDefaultAsync();

            // Count messages within date range
            var totalMessages = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .LongCountAsync();

            // Count tool calls within date range
            var totalTools = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .LongCountAsync(m => m.ToolCalls != null && m.ToolCalls.Length > 0);

            // GroupBy(_ => 1) puts every matching chat into one group so that all sums come from a
            // single query. When no chat matches, there is no group and chatMetrics is null, so
            // each field falls back to zero here. Within the query, each Sum is null when every
            // value is null, hence the inner ?? defaults. Commits is cast to long? so its sum is a
            // nullable long like the token totals.
            var overview = new AnalyticsOverview
            {
                TotalChats = chatMetrics?.TotalChats ?? 0L,
                TotalMessages = totalMessages,
                TotalTools = totalTools,
                TotalCost = chatMetrics?.TotalCost ?? 0.0,
                InputCost = chatMetrics?.TotalInputCost ?? 0.0,
                OutputCost = chatMetrics?.TotalOutputCost ?? 0.0,
                CacheWriteCost = chatMetrics?.TotalCacheWriteCost ?? 0.0,
                CacheReadCost = chatMetrics?.TotalCacheReadCost ?? 0.0,
                TotalInputTokens = chatMetrics?.TotalInputTokens ?? 0L,
                TotalOutputTokens = chatMetrics?.TotalOutputTokens ?? 0L,
                TotalCacheReadTokens = chatMetrics?.TotalCacheReadTokens ?? 0L,
                TotalCacheWriteTokens = chatMetrics?.TotalCacheWriteTokens ?? 0L,
                TotalProcessingTimeMs = chatMetrics?.TotalProcessingTimeMs ?? 0L,
                TotalPrompts = chatMetrics?.TotalPrompts ?? 0L,
                TotalCommits = chatMetrics?.TotalCommits ?? 0L
            };

            // The message and tool counts may be non-zero even when no chats matched, because they
            // filter on a different timestamp.
            return Ok(overview);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to fetch analytics overview");
            // The exception's message is returned in details alongside the translated error text.
            return StatusCode(500, new { error = "Failed to fetch analytics overview".Translate(), details = ex.Message });
        }
    }
}
