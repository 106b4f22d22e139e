namespace Code.Models.Analytics;

/// <summary>
/// Token usage on one day of the week (0 = Sunday ... 6 = Saturday), over a date range.
/// </summary>
public class DayOfWeekTokenData
{
    /// <summary>
    /// Value of (int)DateTime.DayOfWeek of the stored time, taken without any zone conversion.
    /// </summary>
    public int DayOfWeek { get; set; }

    /// <summary>
    /// This total adds all four token kinds. HourOfDayTokenData.TotalTokens counts output tokens
    /// only.
    /// </summary>
    public long TotalTokens { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long TotalMessages { get; set; }

    /// <summary>Number of chats counted.</summary>
    public long DataPoints { get; set; }

    /// <summary>Output tokens per second of processing time.</summary>
    public double AverageTokensPerSecond { get; set; }
}

/// <summary>
/// Token usage in one hour of the day (0-23), over a date range.
/// </summary>
public class HourOfDayTokenData
{
    public int Hour { get; set; }

    /// <summary>
    /// Output tokens only, summed from the hourly entries.
    /// </summary>
    public long TotalTokens { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long TotalMessages { get; set; }

    /// <summary>
    /// Number of hours of the range at this hour of day that had at least one message. Empty hours
    /// are not counted.
    /// </summary>
    public long DataPoints { get; set; }

    /// <summary>
    /// This is 0 when there is no processing time. For example, 3,600 output tokens over 60,000 ms
    /// give 60.
    /// </summary>
    public double AverageTokensPerSecond { get; set; }

    /// <summary>Share of all tokens, in percent.</summary>
    public double Percentage { get; set; }
}

/// <summary>
/// Messages on one day of the week (0 = Sunday ... 6 = Saturday), over a date range.
/// </summary>
public class DayOfWeekMessageData
{
    public long DayOfWeek { get; set; }

    public long Messages { get; set; }

    /// <summary>Number of dates with messages on this day of the week.</summary>
    public long Days { get; set; }

    /// <summary>Messages per such date.</summary>
    public double Average { get; set; }

    public long TotalMessages { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long DataPoints { get; set; }

    /// <summary>
    /// Messages times 1000 divided by processing milliseconds. This is 0 when there is no
    /// processing time.
    /// </summary>
    public double AverageMessagesPerSecond { get; set; }
}

/// <summary>
/// Messages in one hour of the day (0-23), over a date range.
/// </summary>
public class HourOfDayMessageData
{
    public int Hour { get; set; }

    public long Messages { get; set; }

    public long TotalMessages { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long DataPoints { get; set; }

    public double AverageMessagesPerSecond { get; set; }

    /// <summary>Share of all messages, in percent.</summary>
    public double Percentage { get; set; }
}
