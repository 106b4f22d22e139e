/*
 * Serves the analytics HTTP API under api/analytics, answering dashboard queries partly from the
 * ClickHouse analytics service and partly from the relational chat store. Date-ranged actions
 * first pass their query strings through ParseDateRange, which turns two day strings into a
 * half-open UTC range. Actions that depend on ClickHouse check whether the injected service is the
 * concrete ClickHouseAnalyticsService and otherwise answer with 400 or an empty list. Failures are
 * logged and either reported as 500 with the exception message or, for chart series, answered with
 * an empty 200 list. Operation status objects live in a static dictionary keyed by operation name,
 * shared by all controller instances and guarded by one lock.
 */
using Code.Data.NHibernate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Linq;
using Code.Data;
using Code.Models.Analytics;
using Code.Controllers;
using Code.Services;

namespace Code.Controllers
{
    [ApiController]
    [Route("api/analytics")]
    public partial class AnalyticsController : ControllerBase
    {
        /// <summary>
        /// The relational store used by the chat queries here and in the commit series; the
        /// ClickHouse-backed actions go through _clickHouseAnalytics instead.
        /// </summary>
        private readonly CodeDbContext _context;
        private readonly ChatService _chatService;
        private readonly IClickHouseAnalyticsService _clickHouseAnalytics;
        private readonly ProjectSettingsService _projectSettingsService;
        private readonly EventBroadcastService _eventBroadcastService;
        private readonly SubagentImportService _subagentImportService;
        private readonly ILogger<AnalyticsController> logger;

        /// <summary>
        /// Writes under the shared lock so concurrent requests do not race on the static
        /// dictionary. A second call with the same operation name replaces the earlier status.
        /// </summary>
        private static void SetOperationStatus(string operation, object status)
        {
            lock (_statusLock)
            {
                _operationStatuses[operation] = status;
            }
        }
        /// <summary>
        /// Reads under the same lock. An absent operation yields a fresh T that is not stored, and
        /// a stored status of another type makes the cast throw InvalidCastException.
        /// </summary>
        private static T GetOperationStatus<T>(string operation) where T : new()
        {
            lock (_statusLock)
            {
                return _operationStatuses.TryGetValue(operation, out var status) ? (T)status : new T();
            }
        }

        public AnalyticsController(
            CodeDbContext context,
            ChatService chatService,
            IClickHouseAnalyticsService clickHouseAnalytics,
            ProjectSettingsService projectSettingsService,
            EventBroadcastService eventBroadcastService,
            SubagentImportService subagentImportService,
            ILogger<AnalyticsController> logger)
        {
            _context = context;
            _chatService = chatService;
            _clickHouseAnalytics = clickHouseAnalytics;
            _projectSettingsService = projectSettingsService;
            _eventBroadcastService = eventBroadcastService;
            _subagentImportService = subagentImportService;
            this.logger = logger;
        }

        /// <summary>
        /// Returns midnight of the Monday on or before date, keeping date's Kind. DayOfWeek counts
        /// Sunday as 0, so a Sunday steps back 6 days, a Monday 0 and a Saturday 5.
        /// </summary>
        private DateTime GetStartOfWeek(DateTime date)
        {
            var dayOfWeek = (int)date.DayOfWeek;
            var daysToMonday = dayOfWeek == 0 ? 6 : dayOfWeek - 1;
            return date.AddDays(-daysToMonday).Date;
        }

        /// <summary>
        /// Parses and validates date range parameters.
        /// Returns parsed DateTime values or null if invalid.
        /// </summary>
        private (DateTime start, DateTime end)? ParseDateRange(string? startDateStr, string? endDateStr)
        {
            // Both strings are required: a null or empty value for either returns null, which
            // every caller turns into a 400 response.
            if (string.IsNullOrEmpty(startDateStr) || string.IsNullOrEmpty(endDateStr))
                return null;

            // Parsing uses the invariant culture, so day and month order does not follow the
            // server locale; a YYYY-MM-DD string parses to midnight, and a string with a time part
            // keeps that time.
            if (!DateTime.TryParse(startDateStr, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var start))
                return null;

            if (!DateTime.TryParse(endDateStr, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var end))
                return null;

            // SpecifyKind relabels the parsed values as UTC without shifting the clock time, so
            // the wall-clock value from the query string is taken to be UTC.
            start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
            end = DateTime.SpecifyKind(end, DateTimeKind.Utc);

            // If end date is today, extend to current time to include all chats up to now
            // Otherwise, extend to end of that day
            if (end.Date == DateTime.UtcNow.Date)
            {
                // When the end day is today, end becomes the current instant, so the range stops
                // at now instead of running to the next midnight.
                end = DateTime.UtcNow;
            }
            else
            {
                // For any other day, adding one day makes end exclusive at the following midnight,
                // so start and end both set to the same past day give exactly a 24-hour range.
                end = end.AddDays(1);
            }

            // Rejects ranges that are empty or reversed after the adjustment, such as a start
            // after the end day, or a start later than today paired with today as the end.
            if (start >= end)
                return null;

            return (start, end);
        }

        [HttpGet("metadata")]
        public async Task<ActionResult<AnalyticsMetadata>> GetMetadata()
        {
            try
            {
                // The earliest and latest UpdatedAt come from two ordered single-row queries; with
                // no chats, both fall back to the current UTC time.
                var firstChat = await _context.Chats
                    .OrderBy(c => c.UpdatedAt)
                    .FirstOrDefaultAsync();

                var lastChat = await _context.Chats
                    .OrderByDescending(c => c.UpdatedAt)
                    .FirstOrDefaultAsync();

                // Today is midnight UTC of the current day. IsClickHouseConfigured is true only
                // when the injected service is the concrete ClickHouseAnalyticsService, and any
                // other implementation of the interface reports false.
                var metadata = new AnalyticsMetadata
                {
                    FirstChatDate = firstChat?.UpdatedAt ?? DateTime.UtcNow,
                    LastChatDate = lastChat?.UpdatedAt ?? DateTime.UtcNow,
                    Today = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, 0, 0, 0, DateTimeKind.Utc),
                    IsClickHouseConfigured = _clickHouseAnalytics is ClickHouseAnalyticsService
                };

                return Ok(metadata);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch analytics metadata");
                return StatusCode(500, new { error = Extensions.Translate("Failed to fetch analytics metadata"), details = ex.Message });
            }
        }

        [HttpGet("overview")]
        public async Task<ActionResult<AnalyticsOverview>> GetOverview([FromQuery] string startDate, [FromQuery] string endDate)
        {
            try
            {
                // The range is validated before the ClickHouse check, so a bad range gets the 400
                // range message even when ClickHouse is absent.
                var range = ParseDateRange(startDate, endDate);
                if (range == null)
                    return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format." });

                var (start, end) = range.Value;

                // Overview from ClickHouse
                if (_clickHouseAnalytics is not ClickHouseAnalyticsService)
                {
                    // A missing ClickHouse service is reported as a 400 error rather than as an
                    // empty overview.
                    return StatusCode(400, new { error = "ClickHouse is not configured" });
                }

                var overview = await _clickHouseAnalytics.GetAnalyticsOverviewAsync(start, end);
                // A zero chat total is only logged; the zeroed overview is still returned with
                // 200.
                if (overview.TotalChats == 0)
                {
                    logger.LogWarning("Analytics: ClickHouse returned zero overview data, returning zeroed stats");
                }
                return Ok(overview);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch analytics overview");
                return StatusCode(500, new { error = "Failed to fetch analytics overview", details = ex.Message });
            }
        }

        [HttpGet("activity")]
        public async Task<ActionResult<List<ActivityDataPoint>>> GetActivity([FromQuery] string startDate, [FromQuery] string endDate)
        {
            try
            {
                var range = ParseDateRange(startDate, endDate);
                if (range == null)
                    return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format." });

                var (start, end) = range.Value;

                // Activity from ClickHouse
                if (_clickHouseAnalytics is not ClickHouseAnalyticsService)
                {
                    return StatusCode(400, new { error = "ClickHouse is not configured" });
                }

                // The half-open range is passed along with a leading 30 whose meaning is set by
                // the service. Each returned daily stat becomes one point carrying its Date and
                // its ChatsCreated as Chats.
                var dailyStats = await _clickHouseAnalytics.GetDailyStatsAsync(30, start, end);
                var result = dailyStats.Select(s => new ActivityDataPoint
                {
                    Date = s.Date,
                    Chats = s.ChatsCreated
                }).ToList();

                if (result.Count == 0)
                {
                    logger.LogWarning("Analytics: ClickHouse returned zero activity data, returning empty list");
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch chat activity");
                return StatusCode(500, new { error = "Failed to fetch chat activity", details = ex.Message });
            }
        }

        [HttpGet("daily-stats")]
        public async Task<ActionResult<List<DailyStats>>> GetDailyStats([FromQuery] int days = 30)
        {
            try
            {
                // There is no ClickHouse type check here, so whichever implementation is injected
                // serves the request, and days is forwarded as given.
                var dailyStats = await _clickHouseAnalytics.GetDailyStatsAsync(days);
                return Ok(dailyStats);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch daily stats");
                return StatusCode(500, new { error = "Failed to fetch daily stats", details = ex.Message });
            }
        }

        /// <summary>
        /// Returns one page of chats updated in the range, together with paging metadata. Paging
        /// skips (page - 1) * pageSize rows, so page 3 with pageSize 10 skips 20 rows and takes up
        /// to 10.
        /// </summary>
        [HttpGet("recent-chats")]
        public async Task<ActionResult<object>> GetRecentChats(
            [FromQuery] string startDate,
            [FromQuery] string endDate,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 10,
            [FromQuery] string sortBy = "updatedAt",
            [FromQuery] string sortOrder = "desc")
        {
            try
            {
                var range = ParseDateRange(startDate, endDate);
                if (range == null)
                    return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });

                var (start, end) = range.Value;

                // Base query filtered by date range
                var query = _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end);

                // The total is counted on the filtered query before sorting and paging, so it
                // covers the whole range. The sort key below matches sortBy without regard to
                // case, unknown keys sort by UpdatedAt, and any sortOrder other than desc sorts
                // ascending.
                var totalCount = await query.CountAsync();

                // Apply sorting
                query = sortBy.ToLower() switch
                {
                    "title" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.Title)
                        : query.OrderBy(c => c.Title),
                    "updatedat" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.UpdatedAt)
                        : query.OrderBy(c => c.UpdatedAt),
                    "totalcost" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.TotalCost)
                        : query.OrderBy(c => c.TotalCost),
                    "messagecount" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.MessageCount)
                        : query.OrderBy(c => c.MessageCount),
                    "totalprocessingtimems" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.TotalProcessingTimeMs)
                        : query.OrderBy(c => c.TotalProcessingTimeMs),
                    "totaloutputtokens" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.TotalOutputTokens)
                        : query.OrderBy(c => c.TotalOutputTokens),
                    "prompts" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.Prompts)
                        : query.OrderBy(c => c.Prompts),
                    "commits" => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.Commits)
                        : query.OrderBy(c => c.Commits),
                    _ => sortOrder.ToLower() == "desc"
                        ? query.OrderByDescending(c => c.UpdatedAt)
                        : query.OrderBy(c => c.UpdatedAt)
                };

                // First, materialize only the chat data without messages
                var chatsData = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

                // Map to anonymous type without loading messages into memory
                var chats = chatsData.Select(c => new
                {
                    c.Id,
                    c.Title,
                    c.SessionId,
                    c.CreatedAt,
                    c.UpdatedAt,
                    c.TotalCost,
                    c.TotalInputCost,
                    c.TotalOutputCost,
                    c.TotalCacheWriteCost,
                    c.TotalCacheReadCost,
                    c.TotalInputTokens,
                    c.TotalOutputTokens,
                    c.TotalCacheReadTokens,
                    c.TotalCacheWriteTokens,
                    c.TotalProcessingTimeMs,
                    c.Prompts,
                    c.MessageCount,
                    c.Commits,
                    c.Environment,
                    c.ParentChatId,
                    c.AgentId,
                    c.AgentDescription,
                    c.AgenticInputTokens,
                    c.AgenticOutputTokens,
                    c.AgenticCacheWriteTokens,
                    c.AgenticCacheReadTokens,
                    c.AgenticTotalCost,
                    c.AgenticTotalInputCost,
                    c.AgenticTotalOutputCost,
                    c.AgenticTotalCacheWriteCost,
                    c.AgenticTotalCacheReadCost,
                    c.AgenticTotalProcessingTimeMs,
                    c.AgenticMessageCount,
                    AggregatedMessageCount = 0
                }).ToList();

                // The counts of chats on this page with zero and with positive MessageCount are
                // only logged; they do not change the response, in which AggregatedMessageCount is
                // always 0.
                var zeroCount = chats.Count(c => c.MessageCount == 0);
                var positiveCount = chats.Count(c => c.MessageCount > 0);
                logger.LogInformation("GetRecentChats: Total={Total}, ZeroMsgCount={Zero}, PositiveMsgCount={Positive}",
                    chats.Count, zeroCount, positiveCount);

                // Ceiling division: 25 chats with pageSize 10 give 3 pages, so page 3 reports
                // hasNextPage false and hasPrevPage true.
                var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

                var result = new
                {
                    chats = chats,
                    pagination = new
                    {
                        page,
                        totalPages,
                        pageSize,
                        totalCount,
                        hasNextPage = page < totalPages,
                        hasPrevPage = page > 1
                    }
                };

                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch recent chats");
                return StatusCode(500, new { error = Extensions.Translate("Failed to fetch recent chats"), details = ex.Message });
            }
        }

        [HttpGet("cost-breakdown")]
        public async Task<ActionResult<object>> GetCostBreakdown([FromQuery] int days = 30)
        {
            try
            {
                // All five lists are projected from the same dailyStats sequence, so index i in
                // each list refers to the same day.
                var dailyStats = await _clickHouseAnalytics.GetDailyStatsAsync(days);
                var result = new
                {
                    labels = dailyStats.Select(d => d.Date).ToList(),
                    input = dailyStats.Select(d => d.InputCost).ToList(),
                    output = dailyStats.Select(d => d.OutputCost).ToList(),
                    cacheWrite = dailyStats.Select(d => d.CacheWriteCost).ToList(),
                    cacheRead = dailyStats.Select(d => d.CacheReadCost).ToList()
                };
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch cost breakdown");
                return StatusCode(500, new { error = "Failed to fetch cost breakdown", details = ex.Message });
            }
        }

        [HttpGet("hourly-tokens")]
        public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens([FromQuery] string startDate, [FromQuery] string endDate)
        {
            try
            {
                // Without ClickHouse, this endpoint answers 200 with an empty list. The check runs
                // before range parsing, so a bad range is not reported in that case.
                if (_clickHouseAnalytics is not ClickHouseAnalyticsService)
                {
                    return Ok(new List<HourlyTokenData>());
                }

                var range = ParseDateRange(startDate, endDate);
                if (range == null)
                {
                    return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format." });
                }

                var (start, end) = range.Value;
                var result = await _clickHouseAnalytics.GetHourlyTokensAsync(start, end);
                return Ok(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch hourly tokens");
                // Errors also yield an empty 200 list, the same response as the not-configured
                // case.
                return Ok(new List<HourlyTokenData>());
            }
        }

        /// <summary>
        /// Builds an hourly cost series from the relational store rather than ClickHouse. Chats
        /// updated in the range are grouped by the hour of UpdatedAt, each cost field is summed,
        /// and MessageCount holds the number of chats in that hour.
        /// </summary>
        [HttpGet("hourly-cost")]
        public async Task<ActionResult<List<HourlyCostData>>> GetHourlyCost([FromQuery] string startDate, [FromQuery] string endDate)
        {
            try
            {
                var range = ParseDateRange(startDate, endDate);
                if (range == null)
                    return BadRequest(new { error = Extensions.Translate("Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.") });

                var (start, end) = range.Value;

                var chatsData = await _context.Chats
                    .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                    .ToListAsync();

                var grouped = chatsData
                    .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour })
                    .Select(g => new HourlyCostData
                    {
                        Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                        TotalCost = g.Sum(c => c.TotalCost),
                        InputCost = g.Sum(c => c.TotalInputCost),
                        OutputCost = g.Sum(c => c.TotalOutputCost),
                        CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                        CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                        MessageCount = g.Count()
                    })
                    .OrderBy(d => d.Hour)
                    .ToList();

                var fullResult = new List<HourlyCostData>();
                // Walking from start truncated to the hour up to end fills every missing hour with
                // zeros. A range covering one past day yields 24 entries, and a range ending today
                // stops at the hour containing the current time.
                var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

                while (currentHour < end)
                {
                    var existing = grouped.FirstOrDefault(d => d.Hour.Year == currentHour.Year &&
                        d.Hour.Month == currentHour.Month && d.Hour.Day == currentHour.Day && d.Hour.Hour == currentHour.Hour);

                    fullResult.Add(existing ?? new HourlyCostData
                    {
                        Hour = currentHour,
                        TotalCost = 0,
                        InputCost = 0,
                        OutputCost = 0,
                        CacheWriteCost = 0,
                        CacheReadCost = 0,
                        MessageCount = 0
                    });

                    currentHour = currentHour.AddHours(1);
                }

                return Ok(fullResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch hourly cost data");
                // Failures return an empty 200 list instead of a 500 error.
                return Ok(new List<HourlyCostData>());
            }
        }
    }
}
