namespace Code.DTOs;

/// <summary>
/// Aggregated usage statistics for one time period (see ChatService.GetStatsForPeriod).
/// </summary>
public class StatsPeriodDto
{
    public long PromptsCount { get; set; }
    public long MessagesCount { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    /// <summary>
    /// Decimal here, while MessageDto.Cost and the Chat cost totals are double, so summing those
    /// into this value needs a conversion.
    /// </summary>
    public decimal TotalCost { get; set; }
    public long TotalProcessingTimeMs { get; set; }
}

/// <summary>
/// Usage statistics for several time periods.
/// </summary>
public class StatsBreakdownDto
{
    /// <summary>
    /// Today is the only period that may be null. The rolling windows start as empty periods, so a
    /// client can read their zero counts without a null check.
    /// </summary>
    public StatsPeriodDto? Today { get; set; }
    public StatsPeriodDto Last5Hours { get; set; } = new();
    public StatsPeriodDto Last24Hours { get; set; } = new();
    public StatsPeriodDto Last7Days { get; set; } = new();
    public StatsPeriodDto Last30Days { get; set; } = new();
}

/// <summary>
/// A chat message as sent to the web client.
/// </summary>
public class MessageDto
{
    public int Id { get; set; }
    public string Content { get; set; } = "";
    public string? Thinking { get; set; }
    public string Role { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool IsProcessing { get; set; }
    public bool HasError { get; set; }
    public string? SessionId { get; set; }
    public ToolDataDto? ToolData { get; set; }
    public ToolResultDataDto? ToolResultData { get; set; }
    /// <summary>
    /// Per-message counts are int; the period and chat totals hold the same quantities as long.
    /// </summary>
    public int ProcessingTimeMs { get; set; }
    public double Cost { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public int CacheReadTokens { get; set; }
    public string MessageType { get; set; } = "";
}

/// <summary>
/// A message waiting in a chat's queue, as sent to the web client.
/// </summary>
public class QueuedMessageDto
{
    public int Id { get; set; }
    public string Content { get; set; } = "";
    public string? Message { get; set; }
    public string Type { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool IsPaused { get; set; }
}

/// <summary>
/// Tool use data attached to a message.
/// </summary>
public class ToolDataDto
{
    public string Name { get; set; } = "";
    public Dictionary<string, object?> Input { get; set; } = new();
    public string? ToolUseId { get; set; }
}
