namespace Code.Models.Analytics;

/// <summary>
/// Messages of one time slot (an hour, day, week or month, per the route's granularity).
/// </summary>
public class HourlyMessageData
{
    /// <summary>Start of the time slot in UTC.</summary>
    public DateTime Hour { get; set; }

    /// <summary>Messages counted from the chat message table.</summary>
    public long Messages { get; set; }

    /// <summary>Sum of the chats' cached message counts.</summary>
    public long TotalMessages { get; set; }

    /// <summary>
    /// Sum of the processing times, in milliseconds, of the messages in the slot.
    /// </summary>
    public long TotalProcessingTimeMs { get; set; }

    /// <summary>Number of chats in the slot.</summary>
    public long MessageCount { get; set; }
}

/// <summary>
/// Prompts, messages and chats of one time slot.
/// </summary>
public class HourlyPromptsData
{
    public DateTime Hour { get; set; }

    public long Prompts { get; set; }

    public long Messages { get; set; }

    public long Chats { get; set; }
}

/// <summary>
/// Commits linked to the chats of one time slot.
/// </summary>
public class HourlyCommitsData
{
    public DateTime Hour { get; set; }

    public long Commits { get; set; }
}

/// <summary>
/// Cost of the chats of one time slot, in dollars.
/// </summary>
public class HourlyCostData
{
    public DateTime Hour { get; set; }

    public double TotalCost { get; set; }

    public double InputCost { get; set; }

    public double OutputCost { get; set; }

    public double CacheWriteCost { get; set; }

    public double CacheReadCost { get; set; }

    /// <summary>Number of chats in the slot.</summary>
    public long MessageCount { get; set; }
}

/// <summary>
/// Tokens of one time slot, split by kind, with the same slot of the previous period where the route compares.
/// </summary>
public class TotalTokensByGranularityData
{
    public DateTime Hour { get; set; }

    public DateTime OccurredOn { get; set; }

    public long CacheTokens { get; set; }

    public long InputTokens { get; set; }

    public long OutputTokens { get; set; }

    public long TotalTokens { get; set; }

    public long PrevTotalTokens { get; set; }

    public long RequestCount { get; set; }

    public long PrevRequestCount { get; set; }

    public long TotalOutputTokens { get; set; }

    public long TotalProcessingTimeMs { get; set; }

    public long MessageCount { get; set; }
}
