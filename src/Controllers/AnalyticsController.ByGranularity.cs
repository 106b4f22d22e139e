/*
 * Serves analytics endpoints that bucket chat and message activity over a date range by hour, day,
 * week or month, or fold it onto hour of day and day of week. Each public action passes startDate
 * and endDate to ParseDateRange and answers 400 when that returns null. Otherwise it either
 * aggregates in memory or passes the half-open range [start, end) to a per-granularity helper.
 * Rows are loaded from _context with a range filter, materialised with ToListAsync, grouped with
 * LINQ to Objects, and padded so every slot has an entry even when no rows fall in it. The two
 * total-token helpers also load an equally long window just before start, so each slot carries a
 * previous-period figure. Any exception inside an action is logged and returned as a 200 with an
 * empty list.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers
{
  public partial class AnalyticsController : ControllerBase
  {
    /// <summary>
    /// Returns one entry per clock hour from the hour containing start up to end, combining chat
    /// prompt totals with message counts for that hour.
    /// </summary>
    [HttpGet("hourly-prompts")]
    public async Task<ActionResult<List<HourlyPromptsData>>> GetHourlyPrompts(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        // Chats are selected by UpdatedAt and messages by CreatedAt, so a chat and its messages
        // can land in different hours, or in only one of the two lists.
        var chatData = await _context.Chats
          .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
          .ToListAsync();

        var messageData = await _context.ChatMessages
          .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
          .ToListAsync();

        // Buckets are keyed on year, month, day and hour of UpdatedAt as stored, and the key is
        // rebuilt as a DateTime marked Utc. The stored value is not converted, so the Utc mark
        // describes the bucket and not a conversion. Messages per bucket are counted by scanning
        // the whole message list once for each bucket.
        var hourBuckets = chatData
          .GroupBy(c => new
          {
            Year = c.UpdatedAt.Year,
            Month = c.UpdatedAt.Month,
            Day = c.UpdatedAt.Day,
            Hour = c.UpdatedAt.Hour
          })
          .Select(g => new HourlyPromptsData
          {
            Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
            Prompts = g.Sum(c => c.Prompts),
            Messages = messageData.Count(m =>
              m.CreatedAt.Year == g.Key.Year &&
              m.CreatedAt.Month == g.Key.Month &&
              m.CreatedAt.Day == g.Key.Day &&
              m.CreatedAt.Hour == g.Key.Hour),
            Chats = g.Count()
          })
          .OrderBy(d => d.Hour)
          .ToList();

        var completeHours = new List<HourlyPromptsData>();
        // Truncating start to the hour makes the first slot begin at or before start. For example,
        // a start of 09:40 gives a first slot of 09:00, and that slot only holds rows from 09:40
        // onward because of the query filter.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

        // DateTime comparison ignores Kind, so the Utc-marked slot is compared with end by ticks
        // alone. The loop runs zero times when start and end fall within the same instant and
        // start is on an hour boundary.
        while (currentHour < end)
        {
          // Each slot does a linear search of the bucket list. The list is already ordered by
          // hour, but the search does not rely on that order.
          var existingData = hourBuckets.FirstOrDefault(d =>
            d.Hour.Year == currentHour.Year &&
            d.Hour.Month == currentHour.Month &&
            d.Hour.Day == currentHour.Day &&
            d.Hour.Hour == currentHour.Hour);

          // An hour with messages but no chats has no chat bucket. It still gets its real message
          // count here, with Prompts and Chats set to zero, so Messages is never dropped for
          // chat-less hours.
          completeHours.Add(existingData ?? new HourlyPromptsData
          {
            Hour = currentHour,
            Prompts = 0,
            Messages = messageData.Count(m =>
              m.CreatedAt.Year == currentHour.Year &&
              m.CreatedAt.Month == currentHour.Month &&
              m.CreatedAt.Day == currentHour.Day &&
              m.CreatedAt.Hour == currentHour.Hour),
            Chats = 0
          });

          currentHour = currentHour.AddHours(1);
        }

        return Ok(completeHours);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch hourly prompts data");
        // Failures return 200 with an empty list rather than an error status, so a caller sees "no
        // data" and must check the log to tell the difference.
        return Ok(new List<HourlyPromptsData>());
      }
    }

    /// <summary>
    /// Dispatches on granularity to a helper that returns the cost series for [start, end).
    /// </summary>
    [HttpGet("cost-by-granularity")]
    public async Task<ActionResult<List<HourlyCostData>>> GetCostByGranularity(
      [FromQuery] string granularity,
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range".Translate() });

        var (start, end) = dateRange.Value;

        // Matching is case-insensitive, and any unrecognised value falls back to the daily helper.
        // A null granularity makes ToLower throw, and the catch below turns that into an empty 200
        // list.
        return granularity.ToLower() switch
        {
          "hourly" => await GetHourlyCostData(start, end),
          "daily" => await GetDailyCostData(start, end),
          "weekly" => await GetWeeklyCostData(start, end),
          "monthly" => await GetMonthlyCostData(start, end),
          _ => await GetDailyCostData(start, end)
        };
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch cost by granularity");
        return Ok(new List<HourlyCostData>());
      }
    }

    /// <summary>
    /// Same dispatch pattern as the cost endpoint, applied to prompt series. "hourly" goes to
    /// GetHourlyPromptsDataGranular rather than the GetHourlyPrompts action above.
    /// </summary>
    [HttpGet("prompts-by-granularity")]
    public async Task<ActionResult<List<HourlyPromptsData>>> GetPromptsByGranularity(
      [FromQuery] string granularity,
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range".Translate() });

        var (start, end) = dateRange.Value;

        // Unknown values use the daily series, and a null value ends in the empty-list catch.
        return granularity.ToLower() switch
        {
          "hourly" => await GetHourlyPromptsDataGranular(start, end),
          "daily" => await GetDailyPromptsData(start, end),
          "weekly" => await GetWeeklyPromptsData(start, end),
          "monthly" => await GetMonthlyPromptsData(start, end),
          _ => await GetDailyPromptsData(start, end)
        };
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch prompts by granularity");
        return Ok(new List<HourlyPromptsData>());
      }
    }

    /// <summary>
    /// Validates the range, then delegates the whole token-by-hour-of-day aggregation to
    /// GetTokensByHourOfDayData.
    /// </summary>
    [HttpGet("tokens-by-hour-of-day")]
    public async Task<ActionResult<List<HourOfDayTokenData>>> GetTokensByHourOfDay(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        return await GetTokensByHourOfDayData(start, end);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch hour-of-day token usage data");
        return Ok(new List<HourOfDayTokenData>());
      }
    }

    /// <summary>
    /// Counts messages per clock hour over the range and pads the series to one entry per hour,
    /// starting from the hour that contains start.
    /// </summary>
    [HttpGet("hourly-messages")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessages(
    [FromQuery] string startDate,
    [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        var messageData = await _context.ChatMessages
          .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
          .ToListAsync();

        // The key uses the year, month, day and hour of CreatedAt exactly as stored, with the
        // rebuilt value marked Utc.
        var hourBuckets = messageData
          .GroupBy(m => new
          {
            Year = m.CreatedAt.Year,
            Month = m.CreatedAt.Month,
            Day = m.CreatedAt.Day,
            Hour = m.CreatedAt.Hour
          })
          .Select(g => new HourlyMessageData
          {
            Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
            Messages = g.Count()
          })
          .OrderBy(d => d.Hour)
          .ToList();

        var completeHours = new List<HourlyMessageData>();
        // Uses the same fill rule as the hourly prompts series. Hours with no messages get
        // Messages = 0, so the list length equals the number of hour starts before end.
        var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
        while (currentHour < end)
        {
          var existingData = hourBuckets.FirstOrDefault(d =>
            d.Hour.Year == currentHour.Year &&
            d.Hour.Month == currentHour.Month &&
            d.Hour.Day == currentHour.Day &&
            d.Hour.Hour == currentHour.Hour);

          completeHours.Add(existingData ?? new HourlyMessageData
          {
            Hour = currentHour,
            Messages = 0
          });

          currentHour = currentHour.AddHours(1);
        }

        return Ok(completeHours);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch hourly message data");
        return Ok(new List<HourlyMessageData>());
      }
    }
    /// <summary>
    /// Folds messages from every day in the range onto hours 0 to 23. Hour 14 therefore sums all
    /// messages created in the 14:00 hour of any day.
    /// </summary>
    [HttpGet("messages-by-hour-of-day")]
    public async Task<ActionResult<List<HourOfDayMessageData>>> GetMessagesByHourOfDay(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        var messageData = await _context.ChatMessages
          .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
          .ToListAsync();

        // Grouping uses the hour component alone. Two messages from different days at 14:05 and
        // 14:50 fall into the same bucket.
        var hourOfDayBuckets = messageData
          .GroupBy(m => m.CreatedAt.Hour)
          .Select(g => new HourOfDayMessageData
          {
            Hour = g.Key,
            Messages = g.Count()
          })
          .OrderBy(d => d.Hour)
          .ToList();

        var completeHourOfDay = new List<HourOfDayMessageData>();
        // Always yields exactly 24 entries in hour order, with zero for hours that had no
        // messages.
        for (int hour = 0; hour < 24; hour++)
        {
          var existingData = hourOfDayBuckets.FirstOrDefault(d => d.Hour == hour);
          completeHourOfDay.Add(existingData ?? new HourOfDayMessageData
          {
            Hour = hour,
            Messages = 0
          });
        }

        return Ok(completeHourOfDay);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch messages by hour of day data");
        return Ok(new List<HourOfDayMessageData>());
      }
    }
    /// <summary>
    /// Validates the range, then delegates the whole token-by-day-of-week aggregation to
    /// GetTokensByDayOfWeekData.
    /// </summary>
    [HttpGet("tokens-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekTokenData>>> GetTokensByDayOfWeek(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        return await GetTokensByDayOfWeekData(start, end);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch day-of-week token usage data");
        return Ok(new List<DayOfWeekTokenData>());
      }
    }
    /// <summary>
    /// Sums messages per weekday and reports how many distinct dates contributed, so a
    /// per-active-day average can be derived.
    /// </summary>
    [HttpGet("messages-by-day-of-week")]
    public async Task<ActionResult<List<DayOfWeekMessageData>>> GetMessagesByDayOfWeek(
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.".Translate() });

        var (start, end) = dateRange.Value;

        var messageData = await _context.ChatMessages
          .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
          .ToListAsync();

        // The first grouping collapses messages to one row per calendar date. The second groups
        // those dates by DayOfWeek, cast to long so that Sunday is 0 and Saturday is 6. Days
        // therefore counts only dates that had at least one message, not every calendar occurrence
        // of that weekday in the range.
        var dayOfWeekBuckets = messageData
          .GroupBy(m => new
          {
            Year = m.CreatedAt.Year,
            Month = m.CreatedAt.Month,
            Day = m.CreatedAt.Day
          })
          .Select(g => new
          {
            Date = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
            Messages = g.Count()
          })
          .GroupBy(d => (long)d.Date.DayOfWeek)
          .Select(g => new DayOfWeekMessageData
          {
            DayOfWeek = g.Key,
            Messages = g.Sum(d => d.Messages),
            Days = g.Count()
          })
          .OrderBy(d => d.DayOfWeek)
          .Select(d =>
          {
            // The average is taken over active days. For example, Mondays with 10 and 20 messages
            // plus a Monday with none give Messages 30, Days 2 and Average 15. The mutation inside
            // Select runs when ToList enumerates the query.
            d.Average = d.Days > 0 ? (double)d.Messages / d.Days : 0;
            return d;
          })
          .ToList();

        var completeDayOfWeek = new List<DayOfWeekMessageData>();
        // Always returns seven entries ordered 0 to 6. A weekday with no messages is given
        // explicit zeros, so Average never divides by zero.
        for (int dow = 0; dow < 7; dow++)
        {
          var existingData = dayOfWeekBuckets.FirstOrDefault(d => d.DayOfWeek == dow);
          completeDayOfWeek.Add(existingData ?? new DayOfWeekMessageData
          {
            DayOfWeek = dow,
            Messages = 0,
            Days = 0,
            Average = 0
          });
        }

        return Ok(completeDayOfWeek);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch messages by day of week data");
        return Ok(new List<DayOfWeekMessageData>());
      }
    }

    /// <summary>
    /// Dispatches on granularity to token series helpers. An unknown value falls back to the daily
    /// series, and a null value ends in the empty-list catch.
    /// </summary>
    [HttpGet("tokens-by-granularity")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetTokensByGranularity(
      [FromQuery] string granularity,
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range".Translate() });

        var (start, end) = dateRange.Value;

        return granularity.ToLower() switch
        {
          "hourly" => await GetHourlyTokensData(start, end),
          "daily" => await GetDailyTokensData(start, end),
          "weekly" => await GetWeeklyTokensData(start, end),
          "monthly" => await GetMonthlyTokensData(start, end),
          _ => await GetDailyTokensData(start, end)
        };
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch tokens by granularity");
        return Ok(new List<HourlyTokenData>());
      }
    }

    /// <summary>
    /// Dispatches on granularity to message series helpers, with the same daily fallback and null
    /// handling as the other granularity endpoints.
    /// </summary>
    [HttpGet("messages-by-granularity")]
    public async Task<ActionResult<List<HourlyMessageData>>> GetMessagesByGranularity(
      [FromQuery] string granularity,
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range".Translate() });

        var (start, end) = dateRange.Value;

        return granularity.ToLower() switch
        {
          "hourly" => await GetHourlyMessagesData(start, end),
          "daily" => await GetDailyMessagesData(start, end),
          "weekly" => await GetWeeklyMessagesData(start, end),
          "monthly" => await GetMonthlyMessagesData(start, end),
          _ => await GetDailyMessagesData(start, end)
        };
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch messages by granularity");
        return Ok(new List<HourlyMessageData>());
      }
    }

    /// <summary>
    /// Returns total token counts per slot together with the same figures for the equally long
    /// period immediately before start. Only the hourly and daily helpers appear below.
    /// </summary>
    [HttpGet("total-tokens-by-granularity")]
    public async Task<ActionResult<List<TotalTokensByGranularityData>>> GetTotalTokensByGranularity(
      [FromQuery] string granularity,
      [FromQuery] string startDate,
      [FromQuery] string endDate)
    {
      try
      {
        var dateRange = ParseDateRange(startDate, endDate);
        if (dateRange == null)
          return BadRequest(new { error = "Invalid date range".Translate() });

        var (start, end) = dateRange.Value;

        return granularity.ToLower() switch
        {
          "hourly" => await GetHourlyTotalTokensData(start, end),
          "daily" => await GetDailyTotalTokensData(start, end),
          "weekly" => await GetWeeklyTotalTokensData(start, end),
          "monthly" => await GetMonthlyTotalTokensData(start, end),
          _ => await GetDailyTotalTokensData(start, end)
        };
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to fetch total tokens by granularity");
        return Ok(new List<TotalTokensByGranularityData>());
      }
    }

    /// <summary>
    /// Loads the current window and the preceding window in two queries, buckets both by clock
    /// hour, then walks the current hours and pairs each with the hour exactly one span earlier.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetHourlyTotalTokensData(DateTime start, DateTime end)
    {
      var tokenUsageData = await _context.ChatMessages
        .Where(t => t.CreatedAt >= start && t.CreatedAt < end)
        .ToListAsync();

      // The previous window has the same length as the current one and ends where the current one
      // starts. A 48-hour range has a span of 2.0 days, so the previous window runs from 48 hours
      // before start up to start. AddDays takes a double, so fractional spans such as 1.5 days are
      // kept.
      var prevStart = start.AddDays(-(end - start).TotalDays);
      var prevEnd = start;
      var prevTokenUsageData = await _context.ChatMessages
        .Where(t => t.CreatedAt >= prevStart && t.CreatedAt < prevEnd)
        .ToListAsync();

      // Tokens per hour are InputTokens plus OutputTokens summed over the messages in that hour.
      // RequestCount is the number of messages in the hour.
      var currentHourBuckets = tokenUsageData
        .GroupBy(t => new
        {
          Year = t.CreatedAt.Year,
          Month = t.CreatedAt.Month,
          Day = t.CreatedAt.Day,
          Hour = t.CreatedAt.Hour
        })
        .Select(g => new
        {
          Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
          TotalTokens = g.Sum(t => t.InputTokens + t.OutputTokens),
          RequestCount = g.Count()
        })
        .OrderBy(d => d.Hour)
        .ToList();

      var prevHourBuckets = prevTokenUsageData
        .GroupBy(t => new
        {
          Year = t.CreatedAt.Year,
          Month = t.CreatedAt.Month,
          Day = t.CreatedAt.Day,
          Hour = t.CreatedAt.Hour
        })
        .Select(g => new
        {
          Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
          TotalTokens = g.Sum(t => t.InputTokens + t.OutputTokens),
          RequestCount = g.Count()
        })
        .OrderBy(d => d.Hour)
        .ToList();

      var completeHours = new List<TotalTokensByGranularityData>();
      // The walk starts at the hour containing start and stops before end, as in the other hourly
      // series.
      var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

      while (currentHour < end)
      {
        var currentData = currentHourBuckets.FirstOrDefault(d =>
          d.Hour.Year == currentHour.Year &&
          d.Hour.Month == currentHour.Month &&
          d.Hour.Day == currentHour.Day &&
          d.Hour.Hour == currentHour.Hour);

        // Each slot is shifted back by the full span to find its counterpart. With a 48-hour span,
        // the slot at start+5h pairs with start−43h. If the span is not a whole number of hours,
        // the shifted time falls mid-hour, but only its year, month, day and hour are compared.
        var prevHour = currentHour.AddDays(-(end - start).TotalDays);
        var prevData = prevHourBuckets.FirstOrDefault(d =>
          d.Hour.Year == prevHour.Year &&
          d.Hour.Month == prevHour.Month &&
          d.Hour.Day == prevHour.Day &&
          d.Hour.Hour == prevHour.Hour);

        // Every slot is emitted, even when both windows are empty, with missing buckets read as
        // zero for both the current and previous figures.
        completeHours.Add(new TotalTokensByGranularityData
        {
          Hour = currentHour,
          TotalTokens = currentData?.TotalTokens ?? 0,
          PrevTotalTokens = prevData?.TotalTokens ?? 0,
          RequestCount = currentData?.RequestCount ?? 0,
          PrevRequestCount = prevData?.RequestCount ?? 0
        });

        currentHour = currentHour.AddHours(1);
      }

      return Ok(completeHours);
    }

    /// <summary>
    /// Same two-window comparison as the hourly helper, but bucketed by calendar date. Each day is
    /// stored in the Hour field at midnight.
    /// </summary>
    private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetDailyTotalTokensData(DateTime start, DateTime end)
    {
      var tokenUsageData = await _context.ChatMessages
        .Where(t => t.CreatedAt >= start && t.CreatedAt < end)
        .ToListAsync();

      // The previous window is computed exactly as in the hourly helper: the same length, ending
      // at start.
      var prevStart = start.AddDays(-(end - start).TotalDays);
      var prevEnd = start;
      var prevTokenUsageData = await _context.ChatMessages
        .Where(t => t.CreatedAt >= prevStart && t.CreatedAt < prevEnd)
        .ToListAsync();

      // Day buckets use the year, month and day of CreatedAt as stored, and drop the time of day.
      var currentDayBuckets = tokenUsageData
        .GroupBy(t => new
        {
          Year = t.CreatedAt.Year,
          Month = t.CreatedAt.Month,
          Day = t.CreatedAt.Day
        })
        .Select(g => new
        {
          Date = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
          TotalTokens = g.Sum(t => t.InputTokens + t.OutputTokens),
          RequestCount = g.Count()
        })
        .OrderBy(d => d.Date)
        .ToList();

      var prevDayBuckets = prevTokenUsageData
        .GroupBy(t => new
        {
          Year = t.CreatedAt.Year,
          Month = t.CreatedAt.Month,
          Day = t.CreatedAt.Day
        })
        .Select(g => new
        {
          Date = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
          TotalTokens = g.Sum(t => t.InputTokens + t.OutputTokens),
          RequestCount = g.Count()
        })
        .OrderBy(d => d.Date)
        .ToList();

      var completeDays = new List<TotalTokensByGranularityData>();
      var currentDate = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
      // end is truncated to its date, and the loop below includes that date. When end falls
      // exactly at midnight, the final entry is a day the queries excluded, so its current figures
      // are zero.
      var endDate = new DateTime(end.Year, end.Month, end.Day, 0, 0, 0, DateTimeKind.Utc);

      // A range from midnight of day D to midnight of D+3 produces four entries, D through D+3.
      while (currentDate <= endDate)
      {
        var currentData = currentDayBuckets.FirstOrDefault(d =>
          d.Date.Year == currentDate.Year &&
          d.Date.Month == currentDate.Month &&
          d.Date.Day == currentDate.Day);

        // Shifting by the span in days keeps weekdays aligned when the span is a whole number of
        // days. For example, a 7-day range pairs each day with the same weekday one week earlier.
        var prevDate = currentDate.AddDays(-(end - start).TotalDays);
        var prevData = prevDayBuckets.FirstOrDefault(d =>
          d.Date.Year == prevDate.Year &&
          d.Date.Month == prevDate.Month &&
          d.Date.Day == prevDate.Day);

        // Both current and previous values default to zero when no bucket exists for that date.
        completeDays.Add(new TotalTokensByGranularityData
        {
          Hour = currentDate,
          TotalTokens = currentData?.TotalTokens ?? 0,
          PrevTotalTokens = prevData?.TotalTokens ?? 0,
          RequestCount = currentData?.RequestCount ?? 0,
          PrevRequestCount = prevData?.RequestCount ?? 0
        });

        currentDate = currentDate.AddDays(1);
      }

      return Ok(completeDays);
    }
  }
}
