/*
 * Builds the time-bucketed series for the token, message and cost analytics. Each method loads the
 * chats whose UpdatedAt falls in [start, end) into memory with one query. It then walks from the
 * bucket that holds start up to end and emits one entry per hour, day or week, so buckets with no
 * chats still appear with zero values. Hourly and daily token and message series filter the loaded
 * chats once per slot, while the weekly and cost series group once and then look each slot up. The
 * methods share only _context and the GetStartOfWeek helper, and wrap their lists in Ok.
 */
using Code.Data;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase {
  /// <summary>
  /// Weekly token totals split into cache, input and output tokens, with one entry per week that
  /// overlaps [start, end).
  /// </summary>
  private async Task<ActionResult<List<TotalTokensByGranularityData>>> GetWeeklyTotalTokensData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    // Chats are bucketed by ISO year and ISO week, not calendar year. For example, a chat on
    // 2024-12-31 lands in ISO 2025 week 1. Cache tokens add read and write counts into a single
    // figure.
    var rawGroupedData = chats
      .GroupBy(c => new {
        Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
        Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
      })
      .Select(g => new {
        g.Key.Year,
        g.Key.Week,
        CacheTokens = g.Sum(c => c.TotalCacheReadTokens + c.TotalCacheWriteTokens),
        InputTokens = g.Sum(c => c.TotalInputTokens),
        OutputTokens = g.Sum(c => c.TotalOutputTokens)
      })
      .OrderBy(g => g.Year).ThenBy(g => g.Week)
      .ToList();

    // ISOWeek.ToDateTime with Monday turns each bucket key back into that week's Monday. For ISO
    // 2025 week 1 this gives 2024-12-30, which is stored in the Hour field.
    var populatedData = rawGroupedData.Select(g => new TotalTokensByGranularityData {
      Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
      CacheTokens = g.CacheTokens,
      InputTokens = g.InputTokens,
      OutputTokens = g.OutputTokens
    }).ToList();

    var result = new List<TotalTokensByGranularityData>();
    // The walk begins at GetStartOfWeek(start) and steps by seven days, so the first slot may
    // begin before start.
    var currentWeek = GetStartOfWeek(start);
    while (currentWeek < end) {
      var weekStart = currentWeek;
      var weekEndInLoop = currentWeek.AddDays(7);

      // Keeps only slots whose seven-day span [weekStart, weekStart+7) overlaps the requested
      // range.
      if (weekEndInLoop > start && weekStart < end) {
        // A slot matches a grouped entry when the entry's Monday has the same calendar year and
        // ISO week number as the slot. If nothing matches, the slot gets a zero entry dated at
        // currentWeek.
        var existing = populatedData.FirstOrDefault(d => d.Hour.Year == currentWeek.Year && System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));
        result.Add(existing ?? new TotalTokensByGranularityData {
          Hour = currentWeek,
          CacheTokens = 0,
          InputTokens = 0,
          OutputTokens = 0
        });
      }
      currentWeek = currentWeek.AddDays(7);
    }

    return Ok(result);
  }

  /// <summary>
  /// One entry per clock hour from the hour containing start up to end. A chat counts in the hour
  /// of its UpdatedAt.
  /// </summary>
  private async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokensData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var result = new List<HourlyTokenData>();
    // Truncates start to its hour. With start 09:45 and end 12:00 the slots are 09:00, 10:00 and
    // 11:00. The 09:00 slot only holds chats from 09:45 on, because the query already dropped
    // earlier ones.
    var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
    while (currentHour < end) {
      // Rescans every loaded chat for each slot, so work grows with hours × chats.
      var inSlot = chats.Where(c => c.UpdatedAt.Year == currentHour.Year && c.UpdatedAt.Month == currentHour.Month && c.UpdatedAt.Day == currentHour.Day && c.UpdatedAt.Hour == currentHour.Hour).ToList();
      // Both TotalTokens and TotalOutputTokens take the output-token sum. MessageCount is the
      // number of chats in the slot. An empty slot still yields an entry with all values zero.
      var tokens = inSlot.Count > 0 ? new HourlyTokenData {
        Hour = currentHour,
        TotalTokens = inSlot.Sum(c => c.TotalOutputTokens),
        TotalOutputTokens = inSlot.Sum(c => c.TotalOutputTokens),
        TotalProcessingTimeMs = inSlot.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = inSlot.Count
      } : new HourlyTokenData {
        Hour = currentHour,
        TotalTokens = 0,
        TotalOutputTokens = 0,
        TotalProcessingTimeMs = 0,
        MessageCount = 0
      };

      result.Add(tokens);
      currentHour = currentHour.AddHours(1);
    }

    return Ok(result);
  }

  /// <summary>
  /// Same as the hourly token series, but bucketed by calendar day of UpdatedAt.
  /// </summary>
  private async Task<ActionResult<List<HourlyTokenData>>> GetDailyTokensData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var result = new List<HourlyTokenData>();
    // Truncates start to midnight. The first day only holds chats from start onward, because the
    // query already dropped earlier ones.
    var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
    while (currentDay < end) {
      var inSlot = chats.Where(c => c.UpdatedAt.Year == currentDay.Year && c.UpdatedAt.Month == currentDay.Month && c.UpdatedAt.Day == currentDay.Day).ToList();
      var tokens = inSlot.Count > 0 ? new HourlyTokenData {
        Hour = currentDay,
        TotalTokens = inSlot.Sum(c => c.TotalOutputTokens),
        TotalOutputTokens = inSlot.Sum(c => c.TotalOutputTokens),
        TotalProcessingTimeMs = inSlot.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = inSlot.Count
      } : new HourlyTokenData {
        Hour = currentDay,
        TotalTokens = 0,
        TotalOutputTokens = 0,
        TotalProcessingTimeMs = 0,
        MessageCount = 0
      };

      result.Add(tokens);
      currentDay = currentDay.AddDays(1);
    }

    return Ok(result);
  }

  /// <summary>
  /// Weekly output tokens, processing time and chat count, using the same ISO-week grouping and
  /// week walk as the weekly total-token series.
  /// </summary>
  private async Task<ActionResult<List<HourlyTokenData>>> GetWeeklyTokensData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var rawGroupedData = chats
      .GroupBy(c => new {
        Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
        Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
      })
      .Select(g => new {
        g.Key.Year,
        g.Key.Week,
        TotalOutputTokens = g.Sum(c => c.TotalOutputTokens),
        TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = g.Count()
      })
      .OrderBy(g => g.Year).ThenBy(g => g.Week)
      .ToList();

    // The grouped chat count goes into MessageCount, and the output-token sum fills both token
    // fields.
    var populatedData = rawGroupedData.Select(g => new HourlyTokenData {
      Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
      TotalTokens = g.TotalOutputTokens,
      TotalOutputTokens = g.TotalOutputTokens,
      TotalProcessingTimeMs = g.TotalProcessingTimeMs,
      MessageCount = g.MessageCount
    }).ToList();

    var result = new List<HourlyTokenData>();
    // Walk starts from GetStartOfWeek(start). Weeks with no grouped entry are filled with zeros
    // below.
    var currentWeek = GetStartOfWeek(start);
    while (currentWeek < end) {
      var weekStart = currentWeek;
      var weekEndInLoop = currentWeek.AddDays(7);

      if (weekEndInLoop > start && weekStart < end) {
        // Matches on the Monday's calendar year plus its ISO week number, the same rule as the
        // weekly total-token lookup.
        var existing = populatedData.FirstOrDefault(d => d.Hour.Year == currentWeek.Year && System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));
        result.Add(existing ?? new HourlyTokenData {
          Hour = currentWeek,
          TotalTokens = 0,
          TotalOutputTokens = 0,
          TotalProcessingTimeMs = 0,
          MessageCount = 0
        });
      }
      currentWeek = currentWeek.AddDays(7);
    }

    return Ok(result);
  }

  /// <summary>
  /// Hourly message series. TotalMessages adds up each chat's own MessageCount field, while
  /// MessageCount here is the number of chats updated in that hour.
  /// </summary>
  private async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessagesData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var result = new List<HourlyMessageData>();
    // Same hour truncation as the hourly token series, so the first slot starts at the top of
    // start's hour.
    var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
    while (currentHour < end) {
      var inSlot = chats.Where(c => c.UpdatedAt.Year == currentHour.Year && c.UpdatedAt.Month == currentHour.Month && c.UpdatedAt.Day == currentHour.Day && c.UpdatedAt.Hour == currentHour.Hour).ToList();
      var messages = inSlot.Count > 0 ? new HourlyMessageData {
        Hour = currentHour,
        TotalMessages = inSlot.Sum(c => c.MessageCount),
        TotalProcessingTimeMs = inSlot.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = inSlot.Count
      } : new HourlyMessageData {
        Hour = currentHour,
        TotalMessages = 0,
        TotalProcessingTimeMs = 0,
        MessageCount = 0
      };

      result.Add(messages);
      currentHour = currentHour.AddHours(1);
    }

    return Ok(result);
  }

  /// <summary>
  /// Daily version of the message series. Days run from start's midnight, and a day with no chats
  /// gets a zero entry.
  /// </summary>
  private async Task<ActionResult<List<HourlyMessageData>>> GetDailyMessagesData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var result = new List<HourlyMessageData>();
    var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
    while (currentDay < end) {
      var inSlot = chats.Where(c => c.UpdatedAt.Year == currentDay.Year && c.UpdatedAt.Month == currentDay.Month && c.UpdatedAt.Day == currentDay.Day).ToList();
      var messages = inSlot.Count > 0 ? new HourlyMessageData {
        Hour = currentDay,
        TotalMessages = inSlot.Sum(c => c.MessageCount),
        TotalProcessingTimeMs = inSlot.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = inSlot.Count
      } : new HourlyMessageData {
        Hour = currentDay,
        TotalMessages = 0,
        TotalProcessingTimeMs = 0,
        MessageCount = 0
      };

      result.Add(messages);
      currentDay = currentDay.AddDays(1);
    }

    return Ok(result);
  }

  /// <summary>
  /// Weekly message series. It groups by ISO year and week and re-anchors each group to its Monday
  /// before the week walk fills any gaps.
  /// </summary>
  private async Task<ActionResult<List<HourlyMessageData>>> GetWeeklyMessagesData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var rawGroupedData = chats
      .GroupBy(c => new {
        Year = System.Globalization.ISOWeek.GetYear(c.UpdatedAt),
        Week = System.Globalization.ISOWeek.GetWeekOfYear(c.UpdatedAt)
      })
      .Select(g => new {
        g.Key.Year,
        g.Key.Week,
        TotalMessages = g.Sum(c => c.MessageCount),
        TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs),
        MessageCount = g.Count()
      })
      .OrderBy(g => g.Year).ThenBy(g => g.Week)
      .ToList();

    // TotalMessages keeps the summed per-chat message counts, and MessageCount keeps the number of
    // chats in the week.
    var populatedData = rawGroupedData.Select(g => new HourlyMessageData {
      Hour = System.Globalization.ISOWeek.ToDateTime(g.Year, g.Week, DayOfWeek.Monday),
      TotalMessages = g.TotalMessages,
      TotalProcessingTimeMs = g.TotalProcessingTimeMs,
      MessageCount = g.MessageCount
    }).ToList();

    var result = new List<HourlyMessageData>();
    // Each slot starts where GetStartOfWeek(start) puts the first week and then advances seven
    // days at a time.
    var currentWeek = GetStartOfWeek(start);
    while (currentWeek < end) {
      var weekStart = currentWeek;
      var weekEndInLoop = currentWeek.AddDays(7);

      if (weekEndInLoop > start && weekStart < end) {
        var existing = populatedData.FirstOrDefault(d => d.Hour.Year == currentWeek.Year && System.Globalization.ISOWeek.GetWeekOfYear(d.Hour) == System.Globalization.ISOWeek.GetWeekOfYear(currentWeek));
        result.Add(existing ?? new HourlyMessageData {
          Hour = currentWeek,
          TotalMessages = 0,
          TotalProcessingTimeMs = 0,
          MessageCount = 0
        });
      }
      currentWeek = currentWeek.AddDays(7);
    }

    return Ok(result);
  }


  /// <summary>
  /// Hourly cost breakdown. Unlike the token and message series, chats are grouped once by calendar
  /// hour, and each slot is then found in that grouped list.
  /// </summary>
  private async Task<ActionResult<List<HourlyCostData>>> GetHourlyCostData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    // The grouping key uses UpdatedAt's year, month, day and hour. Minutes and seconds are
    // dropped, so 10:05 and 10:55 share a bucket.
    var rawGroupedData = chats
      .GroupBy(c => new {
        Year = c.UpdatedAt.Year,
        Month = c.UpdatedAt.Month,
        Day = c.UpdatedAt.Day,
        Hour = c.UpdatedAt.Hour
      })
      .Select(g => new HourlyCostData {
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

    var result = new List<HourlyCostData>();
    // Slots start at start truncated to the hour and advance one hour until end. A slot with no
    // grouped entry gets a zero entry with MessageCount 0.
    var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);
    while (currentHour < end) {
      // FirstOrDefault returns the grouped entry for the same calendar hour, or null, which the ??
      // below replaces with a zero entry.
      var existing = rawGroupedData.FirstOrDefault(d =>
        d.Hour.Year == currentHour.Year && d.Hour.Month == currentHour.Month &&
        d.Hour.Day == currentHour.Day && d.Hour.Hour == currentHour.Hour);
      result.Add(existing ?? new HourlyCostData {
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

    return Ok(result);
  }

  /// <summary>
  /// Daily cost breakdown. Chats are grouped by calendar date, and each day from start's midnight
  /// up to end gets one entry.
  /// </summary>
  private async Task<ActionResult<List<HourlyCostData>>> GetDailyCostData(DateTime start, DateTime end) {
    var chats = await _context.Chats.Where(c => c.UpdatedAt >= start && c.UpdatedAt < end).ToListAsync();

    var rawGroupedData = chats
      .GroupBy(c => new {
        Year = c.UpdatedAt.Year,
        Month = c.UpdatedAt.Month,
        Day = c.UpdatedAt.Day
      })
      .Select(g => new HourlyCostData {
        Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
        TotalCost = g.Sum(c => c.TotalCost),
        InputCost = g.Sum(c => c.TotalInputCost),
        OutputCost = g.Sum(c => c.TotalOutputCost),
        CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
        CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
        MessageCount = g.Count()
      })
      .OrderBy(d => d.Hour)
      .ToList();

    var result = new List<HourlyCostData>();
    var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
    while (currentDay < end) {
      // Matches on year, month and day only, since the grouped entries are anchored at midnight.
      var existing = rawGroupedData.FirstOrDefault(d =>
        d.Hour.Year == currentDay.Year && d.Hour.Month == currentDay.Month && d.Hour.Day == currentDay.Day);
      result.Add(existing ?? new HourlyCostData {
        Hour = currentDay,
        TotalCost = 0,
        InputCost = 0,
        OutputCost = 0,
        CacheWriteCost = 0,
        CacheReadCost = 0,
        MessageCount = 0
      });
      currentDay = currentDay.AddDays(1);
    }

    return Ok(result);
  }
}
