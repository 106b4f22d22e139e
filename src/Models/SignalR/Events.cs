using Code.DTOs;

namespace Code.Models.SignalR;

// Structured events sent to the web client over SignalR ("structuredEvent", "initialState", ...).
// Property names are serialised with the default camelCase policy.

public class ChatCreatedEvent(string type, int chatId, string title, DateTime createdAt)
{
    /// <summary>
    /// The class does not fix Type; every caller passes it, so the client sees whatever name was
    /// given. The same holds for every event here.
    /// </summary>
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public string Title { get; set; } = title;
    public DateTime CreatedAt { get; set; } = createdAt;
}

public class ChatDeletedEvent(string type, int chatId)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
}

public class ChatUpdatedEvent(string type, int chatId, string title, DateTime updatedAt, bool? isProcessing)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public string Title { get; set; } = title;
    public DateTime UpdatedAt { get; set; } = updatedAt;
    /// <summary>
    /// Nullable, unlike IsProcessing in the other events, so an update may leave the processing
    /// state unstated.
    /// </summary>
    public bool? IsProcessing { get; set; } = isProcessing;
}

public class MessageUpdateEvent(string type, int chatId, MessageDto message)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public MessageDto Message { get; set; } = message;
}

public class ProcessingStateEvent(string type, int chatId, bool isProcessing, bool isBusy, string status)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public bool IsProcessing { get; set; } = isProcessing;
    public bool IsBusy { get; set; } = isBusy;
    public string Status { get; set; } = status;
}

public class QueueStatusEvent(string type, int chatId, int queuedCount, bool isProcessing)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public int QueuedCount { get; set; } = queuedCount;
    public bool IsProcessing { get; set; } = isProcessing;
}

public class QueuedMessagesEvent(string type, int chatId, List<QueuedMessageDto> queuedMessages)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public List<QueuedMessageDto> QueuedMessages { get; set; } = queuedMessages;
}

public class SettingsUpdateEvent(string type, int chatId, ChatSettings settings)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public ChatSettings Settings { get; set; } = settings;
}

public class TimerUpdateEvent(string type, int chatId, string formattedTime, long totalTimeMs, bool isProcessing)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public string FormattedTime { get; set; } = formattedTime;
    public long TotalTimeMs { get; set; } = totalTimeMs;
    public bool IsProcessing { get; set; } = isProcessing;
}

public class TotalsUpdateEvent(string type, int chatId, ChatTotals totals)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public ChatTotals Totals { get; set; } = totals;
}

public class ErrorEvent(string type, int chatId, string errorMessage, int processingTimeMs, string? errorType)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public string ErrorMessage { get; set; } = errorMessage;
    /// <summary>
    /// Milliseconds as an int, unlike the long times elsewhere. The most it holds is 2,147,483,647
    /// ms, about 24.8 days.
    /// </summary>
    public int ProcessingTimeMs { get; set; } = processingTimeMs;
    public string? ErrorType { get; set; } = errorType;
}

public class GitStatusUpdatedEvent(
    string type,
    int chatId,
    string action,
    string? filePath,
    string? commitHash,
    string? commitMessage,
    string? remote,
    string? branch,
    string? target,
    bool? hard)
{
    /// <summary>
    /// Only Type, ChatId and Action are non-nullable. Each of the other fields may be null,
    /// including the bool Hard.
    /// </summary>
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public string Action { get; set; } = action;
    public string? FilePath { get; set; } = filePath;
    public string? CommitHash { get; set; } = commitHash;
    public string? CommitMessage { get; set; } = commitMessage;
    public string? Remote { get; set; } = remote;
    public string? Branch { get; set; } = branch;
    public string? Target { get; set; } = target;
    public bool? Hard { get; set; } = hard;
}

public class SettingChangedEvent(string type, string key, object value)
{
    public string Type { get; set; } = type;
    public string Key { get; set; } = key;
    /// <summary>
    /// Declared as object, so System.Text.Json writes the value by its runtime type. Any value
    /// passed in must be serialisable.
    /// </summary>
    public object Value { get; set; } = value;
}

public class RecentStatsUpdateEvent(string type, object recent)
{
    public string Type { get; set; } = type;
    /// <summary>
    /// Also declared as object, so it is written by its runtime type.
    /// </summary>
    public object Recent { get; set; } = recent;
}

public class PromptsCountUpdateEvent(string type, int promptsCount)
{
    /// <summary>
    /// Carries no chat id, unlike the chat events, so the client cannot tie it to one chat from the
    /// event alone.
    /// </summary>
    public string Type { get; set; } = type;
    public int PromptsCount { get; set; } = promptsCount;
}

public class ContextLengthEvent(string type, int contextLength)
{
    /// <summary>
    /// Like PromptsCountUpdateEvent, this carries no chat id.
    /// </summary>
    public string Type { get; set; } = type;
    public int ContextLength { get; set; } = contextLength;
}

public class InitialStateEvent(
    string type,
    int chatId,
    List<MessageDto> messages,
    ChatTotals totals,
    ChatSettings settings,
    ProcessingStateEvent processingState,
    QueuedMessagesEvent queuedMessages,
    string? sessionId,
    int messageCount,
    int? parentChatId,
    string? agentId,
    string? agentDescription,
    int subAgentCount,
    AgenticStats? agenticStats)
{
    public string Type { get; set; } = type;
    public int ChatId { get; set; } = chatId;
    public List<MessageDto> Messages { get; set; } = messages;
    public ChatTotals Totals { get; set; } = totals;
    public ChatSettings Settings { get; set; } = settings;
    /// <summary>
    /// ProcessingState and QueuedMessages are whole events nested here, and each has its own Type
    /// and ChatId in the JSON.
    /// </summary>
    public ProcessingStateEvent ProcessingState { get; set; } = processingState;
    public QueuedMessagesEvent QueuedMessages { get; set; } = queuedMessages;
    public string? SessionId { get; set; } = sessionId;
    /// <summary>
    /// Passed in separately from Messages; nothing in this class keeps it equal to Messages.Count.
    /// </summary>
    public int MessageCount { get; set; } = messageCount;
    /// <summary>
    /// ParentChatId, AgentId, AgentDescription and AgenticStats may all be null. SubAgentCount is
    /// always a number.
    /// </summary>
    public int? ParentChatId { get; set; } = parentChatId;
    public string? AgentId { get; set; } = agentId;
    public string? AgentDescription { get; set; } = agentDescription;
    public int SubAgentCount { get; set; } = subAgentCount;
    public AgenticStats? AgenticStats { get; set; } = agenticStats;
}

// Models carried inside the events.

public class ChatTotals(
    long totalProcessingTimeMs,
    double totalCost,
    long totalInputTokens,
    long totalOutputTokens,
    long totalCacheWriteTokens,
    long totalCacheReadTokens)
{
    public long TotalProcessingTimeMs { get; set; } = totalProcessingTimeMs;
    public double TotalCost { get; set; } = totalCost;
    public long TotalInputTokens { get; set; } = totalInputTokens;
    public long TotalOutputTokens { get; set; } = totalOutputTokens;
    /// <summary>
    /// The constructor takes cache write before cache read, the reverse of the read-then-write
    /// order AnalyticsAggregator uses. All four token parameters are long, so swapped arguments
    /// compile without error.
    /// </summary>
    public long TotalCacheWriteTokens { get; set; } = totalCacheWriteTokens;
    public long TotalCacheReadTokens { get; set; } = totalCacheReadTokens;
}

public class ChatSettings(
    string? thinkingIntensity,
    bool autoFixMode,
    bool messageFiltering,
    string? highlightJsTheme,
    bool showMessageSource,
    bool showMessageTokens,
    bool kanbanBoardTransparent)
{
    /// <summary>
    /// Five bool parameters sit in a fixed order in the constructor. Passing them in another order
    /// compiles but puts the values under the wrong settings.
    /// </summary>
    public string? ThinkingIntensity { get; set; } = thinkingIntensity;
    public bool AutoFixMode { get; set; } = autoFixMode;
    public bool MessageFiltering { get; set; } = messageFiltering;
    public string? HighlightJsTheme { get; set; } = highlightJsTheme;
    public bool ShowMessageSource { get; set; } = showMessageSource;
    public bool ShowMessageTokens { get; set; } = showMessageTokens;
    public bool KanbanBoardTransparent { get; set; } = kanbanBoardTransparent;
}

public class QueuedMessage
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to an empty string, so Content is not null after construction unless null is
    /// assigned.
    /// </summary>
    public string Content { get; set; } = "";
    public bool IsPaused { get; set; }
}

public class AgenticStats
{
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public double TotalCost { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    /// <summary>
    /// The message count is an int, while the token and time totals are long.
    /// </summary>
    public int TotalMessageCount { get; set; }
}
