using System.Text.Json;
using Code.Data;
using Code.Data.NHibernate;
using Code.Models.Analytics;
using NHibernate.Linq;

namespace Code.Services;

/// <summary>
/// Sums the chat messages of the database by day, hour, day of week and model for the usage routes of
/// AnalyticsController. It is made with <c>new</c> in each request and reads through <see cref="SessionProvider"/>,
/// which the start sets. "Tokens" of the hourly figures are output tokens, as in <see cref="HourlyTokenData"/>.
/// </summary>
public class AnalyticsAggregator
{
    /// <summary>Sessions of the program's database (set at start).</summary>
    public static ISessionProvider? SessionProvider { get; set; }

    /// <summary>
    /// Only the columns the sums need. Raw and content are not loaded, which keeps the in-memory
    /// rows small.
    /// </summary>
    private record MessageRow(int ChatId, DateTime CreatedAt, string MessageType,
        long InputTokens, long OutputTokens, long CacheWriteTokens, long CacheReadTokens, double Cost, long ProcessingTimeMs);

    /// <summary>
    /// A stateless session tracks no entities and keeps no cache, so every query reads the database
    /// again. This throws InvalidOperationException until the start sets SessionProvider.
    /// </summary>
    private static global::NHibernate.IStatelessSession OpenSession() =>
        (SessionProvider ?? throw new InvalidOperationException("AnalyticsAggregator.SessionProvider is not set")).OpenStatelessSession();

    /// <summary>
    /// Loads every matching row into memory; all grouping happens afterwards in LINQ to Objects. A
    /// null bound leaves that side open, and both bounds are inclusive.
    /// </summary>
    private static async Task<List<MessageRow>> LoadMessages(DateTime? start = null, DateTime? end = null, string? chatId = null)
    {
        using var session = OpenSession();
        var query = session.Query<ChatMessage>();
        if (start.HasValue)
        {
            // Converting first lets a Local bound compare correctly with the UTC column. For
            // example, a Local 10:00 at UTC+2 becomes 08:00 UTC.
            var from = Utc(start.Value);
            query = query.Where(m => m.CreatedAt >= from);
        }
        if (end.HasValue)
        {
            var to = Utc(end.Value);
            query = query.Where(m => m.CreatedAt <= to);
        }
        if (!string.IsNullOrEmpty(chatId))
        {
            // An id that does not parse filters on -1 rather than dropping the filter, so a bad id
            // never widens the query to all chats.
            var id = int.TryParse(chatId, out var parsed) ? parsed : -1;
            query = query.Where(m => m.ChatId == id);
        }

        // The select runs in SQL, so only these nine columns are read.
        var rows = await query
            .Select(m => new { m.ChatId, m.CreatedAt, m.MessageType, m.InputTokens, m.OutputTokens,
                m.CacheWriteTokens, m.CacheReadTokens, m.Cost, m.ProcessingTimeMs })
            .ToListAsync();
        // MessageRow instances are built in memory, after the rows arrive.
        return rows.Select(m => new MessageRow(m.ChatId, m.CreatedAt, m.MessageType, m.InputTokens, m.OutputTokens,
            m.CacheWriteTokens, m.CacheReadTokens, m.Cost, m.ProcessingTimeMs)).ToList();
    }

    /// <summary>The time as UTC (the database columns are UTC; a time of unspecified kind is taken as UTC).</summary>
    private static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc)
    };

    /// <summary>
    /// Truncates to the hour and stamps the Kind as Utc without converting. For example, 14:37:12
    /// becomes 14:00:00.
    /// </summary>
    private static DateTime HourOf(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc);

    /// <summary>Times of the last and first message, or null without messages.</summary>
    public (DateTime end, DateTime start)? GetGlobalTimeRange()
    {
        // Any, Max and Min are three separate queries. The empty check must come first, because
        // Max and Min of a non-nullable column throw on no rows.
        using var session = OpenSession();
        var times = session.Query<ChatMessage>().Select(m => m.CreatedAt);
        if (!times.Any()) return null;
        // The end time comes first in the tuple, then the start; callers depend on this order.
        return (times.Max(), times.Min());
    }

    /// <summary>Times of the last and first message that has token counts, or null without such messages.</summary>
    public (DateTime end, DateTime start)? GetGlobalTimeRangeFromTokens()
    {
        using var session = OpenSession();
        // A message counts only if at least one of its four token counts is above zero.
        var times = session.Query<ChatMessage>()
            .Where(m => m.InputTokens > 0 || m.OutputTokens > 0 || m.CacheWriteTokens > 0 || m.CacheReadTokens > 0)
            .Select(m => m.CreatedAt);
        if (!times.Any()) return null;
        return (times.Max(), times.Min());
    }

    /// <summary>Messages, tool calls, tokens and cost per day of the range (days with messages only).</summary>
    public async Task<List<DailyTokenData>> AggregateByDay(DateTime start, DateTime end, string? chatId = null)
    {
        var messages = await LoadMessages(start, end, chatId);
        // Grouped by the date of the stored time. Days without messages are absent, not zero.
        return messages
            .GroupBy(m => m.CreatedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyTokenData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                Messages = g.Count(),
                Tools = g.Count(m => m.MessageType == "toolUse"),
                InputTokens = g.Sum(m => m.InputTokens),
                OutputTokens = g.Sum(m => m.OutputTokens),
                CacheTokens = g.Sum(m => m.CacheReadTokens + m.CacheWriteTokens),
                Cost = g.Sum(m => m.Cost),
                TotalOutputTokens = g.Sum(m => m.OutputTokens),
                TotalProcessingTimeMs = g.Sum(m => m.ProcessingTimeMs),
                MessageCount = g.Count()
            })
            .ToList();
    }

    /// <summary>Error messages per day of the range.</summary>
    public async Task<List<DailyErrorData>> AggregateErrorsByDay(DateTime start, DateTime end, string? chatId = null)
    {
        // Only messages whose type is exactly "error" are counted; the comparison is
        // case-sensitive.
        var messages = await LoadMessages(start, end, chatId);
        return messages
            .Where(m => m.MessageType == "error")
            .GroupBy(m => m.CreatedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyErrorData { Date = g.Key, ErrorCount = g.Count() })
            .ToList();
    }

    /// <summary>Chats updated per day of the range.</summary>
    public async Task<List<DailyChatCount>> GetChatMeta(DateTime start, DateTime end)
    {
        // Only UpdatedAt is read, so each chat lands on exactly one day. The groups are not
        // sorted.
        using var session = OpenSession();
        var (from, to) = (Utc(start), Utc(end));
        var times = await session.Query<Chat>()
            .Where(c => c.UpdatedAt >= from && c.UpdatedAt <= to)
            .Select(c => c.UpdatedAt)
            .ToListAsync();
        return times
            .GroupBy(t => t.Date)
            .Select(g => new DailyChatCount { Year = g.Key.Year, Month = g.Key.Month, Day = g.Key.Day, Count = g.Count() })
            .ToList();
    }

    /// <summary>Tokens per hour (hours with messages only), over the range or all time.</summary>
    public async Task<List<HourlyTokenData>> AggregateByHour(DateTime? start = null, DateTime? end = null)
    {
        // With null bounds this covers all time and loads every message.
        var messages = await LoadMessages(start, end);
        return SumByHour(messages);
    }

    /// <summary>
    /// TotalTokens here is output tokens only, the same as TotalOutputTokens. Input tokens are kept
    /// apart, and cache tokens are not summed.
    /// </summary>
    private static List<HourlyTokenData> SumByHour(List<MessageRow> messages)
    {
        return messages
            .GroupBy(m => HourOf(m.CreatedAt))
            .OrderBy(g => g.Key)
            .Select(g => new HourlyTokenData
            {
                Hour = g.Key,
                TotalTokens = g.Sum(m => m.OutputTokens),
                TotalInputTokens = g.Sum(m => m.InputTokens),
                TotalOutputTokens = g.Sum(m => m.OutputTokens),
                TotalProcessingTimeMs = g.Sum(m => m.ProcessingTimeMs),
                MessageCount = g.Count()
            })
            .ToList();
    }

    /// <summary>All-time output tokens and messages.</summary>
    public async Task<AnalyticsTotals> GetAllTimeTotals()
    {
        // Loads every message into memory just to count them and sum their output tokens.
        var messages = await LoadMessages();
        return new AnalyticsTotals { TotalTokens = messages.Sum(m => m.OutputTokens), TotalMessages = messages.Count };
    }

    /// <summary>Messages per hour (hours with messages only), over the range or all time.</summary>
    public async Task<List<HourlyMessageData>> AggregateMessagesByHour(DateTime? start = null, DateTime? end = null)
    {
        var messages = await LoadMessages(start, end);
        return messages
            .GroupBy(m => HourOf(m.CreatedAt))
            .OrderBy(g => g.Key)
            .Select(g => new HourlyMessageData
            {
                Hour = g.Key,
                Messages = g.Count(),
                TotalMessages = g.Count(),
                TotalProcessingTimeMs = g.Sum(m => m.ProcessingTimeMs),
                MessageCount = g.Select(m => m.ChatId).Distinct().Count()
            })
            .ToList();
    }

    /// <summary>Messages per day of the range (days with messages only).</summary>
    public async Task<List<DailyMessageData>> AggregateMessagesByDay(DateTime start, DateTime end)
    {
        var messages = await LoadMessages(start, end);
        return messages
            .GroupBy(m => m.CreatedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyMessageData
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Day = g.Key.Day,
                TotalMessages = g.Count(),
                TotalProcessingTimeMs = g.Sum(m => m.ProcessingTimeMs),
                MessageCount = g.Select(m => m.ChatId).Distinct().Count()
            })
            .ToList();
    }

    /// <summary>All-time totals of the chats (their cached sums), messages and commits.</summary>
    public async Task<SummaryStatsResponse> GetSummaryStats()
    {
        // Token, cost, prompt and time totals come from each chat's cached sums, not from message
        // rows. Three queries share one session.
        using var session = OpenSession();
        var chats = await session.Query<Chat>()
            .Select(c => new { c.Prompts, c.TotalInputTokens, c.TotalOutputTokens, c.TotalCacheReadTokens, c.TotalCacheWriteTokens,
                c.TotalCost, c.TotalProcessingTimeMs, c.CreatedAt, c.UpdatedAt })
            .ToListAsync();
        return new SummaryStatsResponse
        {
            TotalChats = chats.Count,
            TotalMessages = await session.Query<ChatMessage>().LongCountAsync(),
            TotalPrompts = chats.Sum(c => c.Prompts),
            TotalInputTokens = chats.Sum(c => c.TotalInputTokens),
            TotalOutputTokens = chats.Sum(c => c.TotalOutputTokens),
            TotalCacheReadTokens = chats.Sum(c => c.TotalCacheReadTokens),
            TotalCacheWriteTokens = chats.Sum(c => c.TotalCacheWriteTokens),
            TotalCost = chats.Sum(c => c.TotalCost),
            TotalProcessingTimeMs = chats.Sum(c => c.TotalProcessingTimeMs),
            TotalCommits = await session.Query<Commit>().LongCountAsync(c => c.ChatId != null),
            FirstActivity = chats.Count > 0 ? chats.Min(c => c.CreatedAt) : null,
            LastActivity = chats.Count > 0 ? chats.Max(c => c.UpdatedAt) : null
        };
    }

    /// <summary>Usage per model, read from "message.model" of the raw stream-json line of each message.</summary>
    public async Task<List<ModelStats>> GetModelStats()
    {
        // Reads the Raw text of every message that has one and parses each line in memory. The
        // cost grows with the whole table.
        using var session = OpenSession();
        var messages = await session.Query<ChatMessage>()
            .Where(m => m.Raw != null)
            .Select(m => new { m.Raw, m.InputTokens, m.OutputTokens, m.CacheReadTokens, m.CacheWriteTokens, m.Cost })
            .ToListAsync();
        // Messages whose model cannot be read are dropped. The result is ordered by output tokens,
        // largest first.
        return messages
            .Select(m => (Model: ReadModel(m.Raw), Message: m))
            .Where(x => x.Model != null)
            .GroupBy(x => x.Model!)
            .Select(g => new ModelStats
            {
                Model = g.Key,
                Messages = g.Count(),
                InputTokens = g.Sum(x => (long)x.Message.InputTokens),
                OutputTokens = g.Sum(x => (long)x.Message.OutputTokens),
                CacheReadTokens = g.Sum(x => (long)x.Message.CacheReadTokens),
                CacheWriteTokens = g.Sum(x => (long)x.Message.CacheWriteTokens),
                Cost = g.Sum(x => x.Message.Cost)
            })
            .OrderByDescending(s => s.OutputTokens)
            .ToList();
    }

    private static string? ReadModel(string? raw)
    {
        // A plain substring test skips the parse for lines that cannot hold the key. A line that
        // has "model" only elsewhere is still parsed and then yields null.
        if (string.IsNullOrEmpty(raw) || !raw.Contains("\"model\"")) return null;
        try
        {
            // JsonDocument rents pooled buffers, so it must be disposed; the using does this.
            using var doc = JsonDocument.Parse(raw);
            // "message" must be an object and "model" a string. Anything else gives null, and the
            // message is then left out of every model.
            return doc.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object &&
                   message.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String
                ? model.GetString()
                : null;
        }
        catch (JsonException)
        {
            // A malformed line is treated as having no model, so one bad row does not fail the
            // whole call.
            return null;
        }
    }

    /// <summary>Tokens (all kinds) per day of the week, over the range or all time; all seven days, Sunday first.</summary>
    public async Task<List<DayOfWeekTokenData>> GetDayOfWeekTokenStats(DateTime? start = null, DateTime? end = null)
    {
        var messages = await LoadMessages(start, end);
        // Always seven entries, index 0 = Sunday, including days with no messages. The full list
        // is scanned once per day.
        return Enumerable.Range(0, 7).Select(day =>
        {
            var dayMessages = messages.Where(m => (int)m.CreatedAt.DayOfWeek == day).ToList();
            // The rate below uses output tokens only, while TotalTokens adds all four kinds. For
            // example, 1,200 output tokens over 30,000 ms give 40 per second.
            var processingTimeMs = dayMessages.Sum(m => m.ProcessingTimeMs);
            return new DayOfWeekTokenData
            {
                DayOfWeek = day,
                TotalTokens = dayMessages.Sum(m => m.InputTokens + m.OutputTokens + m.CacheReadTokens + m.CacheWriteTokens),
                TotalProcessingTimeMs = processingTimeMs,
                TotalMessages = dayMessages.Count,
                DataPoints = dayMessages.Count,
                AverageTokensPerSecond = processingTimeMs > 0 ? dayMessages.Sum(m => m.OutputTokens) * 1000.0 / processingTimeMs : 0
            };
        }).ToList();
    }

    /// <summary>Tokens of every hour of the range (empty hours included) and their split over the 24 hours of the day.</summary>
    public async Task<(List<HourlyTokenData> tokenData, List<HourOfDayTokenData> hourOfDay)> AggregateHourlyData(DateTime start, DateTime end)
    {
        // Keys are unique because SumByHour already grouped by hour.
        var byHour = SumByHour(await LoadMessages(start, end)).ToDictionary(h => h.Hour);
        var tokenData = new List<HourlyTokenData>();
        // Runs from the hour holding start up to end inclusive. For example, 09:30 to 12:00 gives
        // 09, 10, 11 and 12, four entries. A year-long range gives about 8,760 entries.
        for (var hour = HourOf(Utc(start)); hour <= Utc(end); hour = hour.AddHours(1))
        {
            // Hours without messages get an entry with all sums at zero, so the series has no
            // gaps.
            tokenData.Add(byHour.TryGetValue(hour, out var data) ? data : new HourlyTokenData { Hour = hour });
        }

        // Output tokens of the whole range, the base of each hour's Percentage.
        var total = tokenData.Sum(h => h.TotalTokens);
        var hourOfDay = Enumerable.Range(0, 24).Select(i =>
        {
            var hours = tokenData.Where(h => h.Hour.Hour == i).ToList();
            var tokens = hours.Sum(h => h.TotalTokens);
            var processingTimeMs = hours.Sum(h => h.TotalProcessingTimeMs);
            // DataPoints counts only hours with messages. For example, an hour of day holding 500
            // of 2,000 tokens gets Percentage 25; it is 0 when the range has no tokens.
            return new HourOfDayTokenData
            {
                Hour = i,
                TotalTokens = tokens,
                TotalProcessingTimeMs = processingTimeMs,
                TotalMessages = hours.Sum(h => h.MessageCount),
                DataPoints = hours.Count(h => h.MessageCount > 0),
                AverageTokensPerSecond = processingTimeMs > 0 ? tokens * 1000.0 / processingTimeMs : 0,
                Percentage = total > 0 ? tokens / (double)total * 100 : 0
            };
        }).ToList();

        return (tokenData, hourOfDay);
    }

    /// <summary>All-time messages per day of the week; all seven days, Sunday first.</summary>
    public async Task<List<DayOfWeekMessageData>> GetDayOfWeekMessageStats()
    {
        // Always covers all time; this method takes no range.
        var messages = await LoadMessages();
        return Enumerable.Range(0, 7).Select(day =>
        {
            var dayMessages = messages.Where(m => (int)m.CreatedAt.DayOfWeek == day).ToList();
            // Distinct dates on this weekday that had messages, so Average is per active date. For
            // example, 30 messages over 3 Mondays give 10.
            var days = dayMessages.Select(m => m.CreatedAt.Date).Distinct().Count();
            var processingTimeMs = dayMessages.Sum(m => m.ProcessingTimeMs);
            return new DayOfWeekMessageData
            {
                DayOfWeek = day,
                Messages = dayMessages.Count,
                TotalMessages = dayMessages.Count,
                Days = days,
                Average = days > 0 ? dayMessages.Count / (double)days : 0,
                TotalProcessingTimeMs = processingTimeMs,
                DataPoints = dayMessages.Count,
                AverageMessagesPerSecond = processingTimeMs > 0 ? dayMessages.Count * 1000.0 / processingTimeMs : 0
            };
        }).ToList();
    }
}
