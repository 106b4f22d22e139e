namespace Code.Models.Analytics;

/// <summary>
/// Activity of one day (date as yyyy-MM-dd).
/// </summary>
public class ActivityDataPoint
{
    /// <summary>
    /// Kept as text, not as a DateTime, so the day is sent without a time or a zone.
    /// </summary>
    public string Date { get; set; } = string.Empty;

    public long Chats { get; set; }

    public long Messages { get; set; }

    /// <summary>Tool calls made that day.</summary>
    public long Tools { get; set; }

    public double Cost { get; set; }

    public long InputTokens { get; set; }

    public long OutputTokens { get; set; }

    public long CacheTokens { get; set; }
}

/// <summary>
/// Usage of one day (date as yyyy-MM-dd), with its cost split by token kind.
/// </summary>
public class DailyStats
{
    public string Date { get; set; } = string.Empty;

    public long ChatsCreated { get; set; }

    public long MessagesSent { get; set; }

    public long ToolsUsed { get; set; }

    public double Cost { get; set; }

    public double InputCost { get; set; }

    public double OutputCost { get; set; }

    public double CacheWriteCost { get; set; }

    public double CacheReadCost { get; set; }

    public long ProcessingTimeMs { get; set; }

    /// <summary>Distinct Claude sessions of the day.</summary>
    public long ActiveSessions { get; set; }
}

/// <summary>
/// Totals of a date range.
/// </summary>
public class AnalyticsOverview
{
    public long TotalChats { get; set; }

    public long TotalMessages { get; set; }

    public long TotalTools { get; set; }

    public double TotalCost { get; set; }

    public double InputCost { get; set; }

    public double OutputCost { get; set; }

    public double CacheWriteCost { get; set; }

    public double CacheReadCost { get; set; }

    public long TotalInputTokens { get; set; }

    public long TotalOutputTokens { get; set; }

    /// <summary>
    /// Cache tokens are kept apart here as read and write. DailyTokenData merges them into one
    /// CacheTokens sum.
    /// </summary>
    public long TotalCacheReadTokens { get; set; }

    public long TotalCacheWriteTokens { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long TotalPrompts { get; set; }

    public long TotalCommits { get; set; }
}

/// <summary>
/// Date bounds of the data and whether ClickHouse analytics are configured.
/// </summary>
public class AnalyticsMetadata
{
    public DateTime FirstChatDate { get; set; }

    public DateTime LastChatDate { get; set; }

    /// <summary>Today's date at 00:00 UTC.</summary>
    public DateTime Today { get; set; }

    public bool IsClickHouseConfigured { get; set; }
}

/// <summary>
/// Usage of one Claude model, read from the model named in the assistant messages.
/// </summary>
public class ModelStats
{
    /// <summary>
    /// This is the name exactly as the raw line gives it. GetModelStats groups on it, so two
    /// spellings of one model make two entries.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Only messages whose raw line holds a string "message.model" are counted. Every other message
    /// falls under no model at all.
    /// </summary>
    public long Messages { get; set; }

    public long InputTokens { get; set; }

    public long OutputTokens { get; set; }

    public long CacheReadTokens { get; set; }

    public long CacheWriteTokens { get; set; }

    /// <summary>
    /// Sum of the per-message costs of those messages.
    /// </summary>
    public double Cost { get; set; }
}
