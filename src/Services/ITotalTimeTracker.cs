namespace Code.Services;

/// <summary>
/// Service for tracking total time spent processing messages per chat
/// </summary>
public interface ITotalTimeTracker
{
    /// <summary>
    /// Start tracking processing time for a chat
    /// </summary>
    void StartProcessing(int chatId);

    /// <summary>
    /// Stop tracking processing time for a chat and broadcast updated total
    /// </summary>
    void StopProcessing(int chatId);

    /// <summary>
    /// Add processing time for a completed message
    /// </summary>
    void AddMessageProcessingTime(int chatId, long processingTimeMs);

    /// <summary>
    /// Load existing processing time from database and send to subscribers
    /// </summary>
    void LoadChatProcessingTimes(int chatId);

    /// <summary>
    /// Get total processing time for a chat
    /// </summary>
    TimeSpan GetTotalTime(int chatId);

    /// <summary>
    /// Check if a chat is currently processing
    /// </summary>
    bool IsProcessing(int chatId);

    /// <summary>
    /// Event raised when total time is updated
    /// </summary>
    event Action<int, TimeSpan, bool>? OnTotalTimeUpdated;
}
