/*
 * Serves a GET endpoint that totals cost and token figures over every chat updated within a recent
 * window of days. All matching chats fall into one constant-keyed group, so the sums, count and
 * average come back as a single row. When no chat matches, a zero-filled object of the same shape
 * is returned instead. Any failure is logged and answered with a 500.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;
using Code.Services.AI;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;
using Code.Services;
using System.Linq;

namespace Code.Controllers
{
    [ApiController]
    [Route("api/analytics")]
    public partial class AnalyticsController : ControllerBase
    {
        /// <summary>
        /// Resolves to GET api/analytics/cost-breakdown; days defaults to 7 when the query string
        /// omits it.
        /// </summary>
        [HttpGet("cost-breakdown")]
        public async Task<ActionResult<object>> GetCostBreakdown([FromQuery] int days = 7)
        {
            try
            {
                // Truncating to midnight covers today plus the previous days whole days; for
                // example, days=0 starts at today's midnight.
                var startDate = DateTime.UtcNow.AddDays(-days).Date;
                // Tags the start as UTC before it is compared with UpdatedAt in the query.
                startDate = DateTime.SpecifyKind(startDate, DateTimeKind.Utc);

                // Sum costs over all chats updated in the period
                var breakdown = await _context.Chats
                    .Where(c => c.UpdatedAt >= startDate)
                    .GroupBy(g => 1) // Single group for account total
                    .Select(g => new
                    {
                        TotalCost = g.Sum(c => c.TotalCost),
                        InputCost = g.Sum(c => c.TotalInputCost),
                        OutputCost = g.Sum(c => c.TotalOutputCost),
                        CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                        CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                        TotalInputTokens = g.Sum(c => c.TotalInputTokens),
                        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
                        TotalCacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
                        ChatCount = g.Count(),
                        AverageCostPerChat = g.Average(c => c.TotalCost)
                    })
                    .OrderBy(x => 1)
                    .FirstOrDefaultAsync();

                // The fallback keeps the same property names so clients always read one shape.
                return Ok(breakdown ?? new { TotalCost = 0.0, InputCost = 0.0, OutputCost = 0.0, CacheWriteCost = 0.0, CacheReadCost = 0.0, TotalInputTokens = 0L, TotalOutputTokens = 0L, TotalCacheTokens = 0L, ChatCount = 0, AverageCostPerChat = 0.0 });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch cost breakdown");
                // The body carries a translated message plus the raw exception text.
                return StatusCode(500, new { message = "Failed to fetch cost breakdown".Translate(), error = ex.Message });
            }
        }
    }
}
