namespace Code.Models.Analytics;

/// <summary>
/// Message activity of one day, as AnalyticsAggregator sums it.
/// </summary>
public class DailyTokenData
{
    /// <summary>
    /// Year, month and day of the stored message time, taken without any zone conversion.
    /// </summary>
    public int Year { get; set; }

    public int Month { get; set; }

    public int Day { get; set; }

    public long Messages { get; set; }

    /// <summary>Tool calls (messages of type toolUse).</summary>
    public long Tools { get; set; }

    public long InputTokens { get; set; }

    public long OutputTokens { get; set; }

    /// <summary>
    /// Cache read plus cache write tokens, as one sum.
    /// </summary>
    public long CacheTokens { get; set; }

    public double Cost { get; set; }

    /// <summary>
    /// AggregateByDay fills this with the same sum as OutputTokens.
    /// </summary>
    public long TotalOutputTokens { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// Number of messages that day, equal to Messages. It is not a count of chats.
    /// </summary>
    public long MessageCount { get; set; }
}

/// <summary>
/// Messages of one day, as AnalyticsAggregator sums them.
/// </summary>
public class DailyMessageData
{
    public int Year { get; set; }

    public int Month { get; set; }

    public int Day { get; set; }

    /// <summary>
    /// Number of messages that day.
    /// </summary>
    public long TotalMessages { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    /// <summary>Number of chats with messages that day.</summary>
    public long MessageCount { get; set; }
}

/// <summary>
/// Error messages of one day.
/// </summary>
public class DailyErrorData
{
    /// <summary>
    /// Midnight of the day, as DateTime.Date of the stored time gives it.
    /// </summary>
    public DateTime Date { get; set; }

    public long ErrorCount { get; set; }
}

/// <summary>
/// Chats updated on one day.
/// </summary>
public class DailyChatCount
{
    /// <summary>
    /// GetChatMeta returns these entries in no set order.
    /// </summary>
    public int Year { get; set; }

    public int Month { get; set; }

    public int Day { get; set; }

    /// <summary>
    /// Chats whose UpdatedAt falls on the day. A chat is counted once, on the day of its last
    /// update.
    /// </summary>
    public long Count { get; set; }
}

/// <summary>
/// All-time totals: output tokens and messages.
/// </summary>
public class AnalyticsTotals
{
    /// <summary>
    /// Output tokens only, over all messages.
    /// </summary>
    public long TotalTokens { get; set; }

    public long TotalMessages { get; set; }
}

public class DailyTokenResponse
{
    public List<DailyTokenData> Data { get; set; } = new();
}

public class HourlyTokenResponse
{
    public List<HourlyTokenData> Data { get; set; } = new();

    public List<HourOfDayTokenData> HourOfDayTypicalUsage { get; set; } = new();
}

public class DailyMessageResponse
{
    public List<DailyMessageData> Data { get; set; } = new();
}

public class HourlyMessageResponse
{
    public List<HourlyMessageData> Data { get; set; } = new();

    public List<HourOfDayMessageData> HourOfDayTypicalUsage { get; set; } = new();
}

public class HourlyUsageResponse
{
    public List<HourlyTokenData> TokenData { get; set; } = new();

    public List<HourOfDayTokenData> HourOfDayTypicalUsage { get; set; } = new();

    public List<DayOfWeekTokenData> DayOfWeekData { get; set; } = new();
}

public class TotalUsageResponse
{
    public List<TotalTokensByGranularityData> Data { get; set; } = new();
}

/// <summary>
/// All-time totals of the project's chats.
/// </summary>
public class SummaryStatsResponse
{
    public long TotalChats { get; set; }

    /// <summary>
    /// Counts message rows. The token, cost and time totals below instead sum the chats' cached
    /// totals.
    /// </summary>
    public long TotalMessages { get; set; }

    public long TotalPrompts { get; set; }

    public long TotalInputTokens { get; set; }

    public long TotalOutputTokens { get; set; }

    public long TotalCacheReadTokens { get; set; }

    public long TotalCacheWriteTokens { get; set; }

    public double TotalCost { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// Commits linked to a chat. Commits without a chat are not counted.
    /// </summary>
    public long TotalCommits { get; set; }

    /// <summary>
    /// Earliest chat CreatedAt. It is null when there are no chats, as is LastActivity, which is
    /// the latest UpdatedAt.
    /// </summary>
    public DateTime? FirstActivity { get; set; }

    public DateTime? LastActivity { get; set; }
}

/// <summary>
/// Day-by-day activity over a range (messages, tool calls, output tokens, errors).
/// </summary>
public class HeartbeatResponse
{
    public HeartbeatRange Range { get; set; } = new();

    public List<HeartbeatDailyData> Days { get; set; } = new();

    public HeartbeatStats Stats { get; set; } = new();
}

public class HeartbeatRange
{
    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }
}

public class HeartbeatDailyData
{
    public DateTime Date { get; set; }

    public long Messages { get; set; }

    public long Tools { get; set; }

    public long OutputTokens { get; set; }

    public long Errors { get; set; }

    public bool HasActivity { get; set; }
}

public class HeartbeatStats
{
    public int ActiveDaysWithAgentActivity { get; set; }
}
