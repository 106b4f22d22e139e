namespace Code.Models.Analytics;

/// <summary>
/// Represents aggregated hourly token analytics data
/// </summary>
public class HourlyTokenData
{
    /// <summary>
    /// The hour timestamp in UTC
    /// </summary>
    public DateTime Hour { get; set; }

    /// <summary>
    /// Total tokens for this hour
    /// </summary>
    public long TotalTokens { get; set; }

    /// <summary>
    /// Total input tokens for this hour
    /// </summary>
    public long TotalInputTokens { get; set; }

    /// <summary>
    /// Total output tokens for this hour
    /// </summary>
    public long TotalOutputTokens { get; set; }

    /// <summary>
    /// Total processing time in milliseconds for this hour
    /// </summary>
    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// Number of messages/chats in this hour
    /// </summary>
    public long MessageCount { get; set; }
}
