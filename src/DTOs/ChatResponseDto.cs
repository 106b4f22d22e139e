using System.Text.Json.Serialization;

namespace Code.DTOs;

/// <summary>
/// DTO representing the totals of a chat
/// </summary>
public class ChatTotalsDto
{
    /// <summary>
    /// Total processing time in milliseconds
    /// </summary>
    [JsonPropertyName("totalProcessingTimeMs")]
    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// Total cost of tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCost")]
    public double TotalCost { get; set; }

    /// <summary>
    /// Total input tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalInputTokens")]
    public long TotalInputTokens { get; set; }

    /// <summary>
    /// Total output tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalOutputTokens")]
    public long TotalOutputTokens { get; set; }

    /// <summary>
    /// Total cache write tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCacheWriteTokens")]
    public long TotalCacheWriteTokens { get; set; }

    /// <summary>
    /// Total cache read tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCacheReadTokens")]
    public long TotalCacheReadTokens { get; set; }
}

/// <summary>
/// DTO for chat response after ensuring chat exists
/// </summary>
public class ChatResponseDto
{
    /// <summary>
    /// ChatId and Title carry no JsonPropertyName, so their JSON names follow the serializer's
    /// naming policy rather than a fixed name.
    /// </summary>
    public int ChatId { get; set; }
    public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// Environment the chat operates in (local or other configured environment)
    /// </summary>
    [JsonPropertyName("environment")]
    public string? Environment { get; set; }
    
    /// <summary>
    /// Total processing time in milliseconds
    /// </summary>
    [JsonPropertyName("totalProcessingTimeMs")]
    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// Total cost of tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCost")]
    public double TotalCost { get; set; }

    /// <summary>
    /// Total input tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalInputTokens")]
    public long TotalInputTokens { get; set; }

    /// <summary>
    /// Total output tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalOutputTokens")]
    public long TotalOutputTokens { get; set; }

    /// <summary>
    /// Total cache write tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCacheWriteTokens")]
    public long TotalCacheWriteTokens { get; set; }

    /// <summary>
    /// Total cache read tokens used in the chat
    /// </summary>
    [JsonPropertyName("totalCacheReadTokens")]
    public long TotalCacheReadTokens { get; set; }
    
    /// <summary>
    /// StartTime and EndTime likewise follow the naming policy, and their DateTimeKind is whatever
    /// the builder assigned.
    /// </summary>
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    
    /// <summary>
    /// Number of prompts/messages in the chat
    /// </summary>
    [JsonPropertyName("promptsCount")]
    public long PromptsCount { get; set; }

    /// <summary>
    /// Number of messages in the chat
    /// </summary>
    [JsonPropertyName("messageCount")]
    public int MessageCount { get; set; }

    /// <summary>
    /// Both lists start empty, so a chat with no messages or queue serializes as [] rather than
    /// null unless a caller assigns null.
    /// </summary>
    public List<MessageDto> Messages { get; set; } = new();
    public List<QueuedMessageDto> QueuedMessages { get; set; } = new();

    /// <summary>
    /// Parent chat ID (for agent-created child chats)
    /// </summary>
    [JsonPropertyName("parentChatId")]
    public int? ParentChatId { get; set; }

    /// <summary>
    /// Agent ID that created this chat (if agent-created)
    /// </summary>
    [JsonPropertyName("agentId")]
    public string? AgentId { get; set; }

    /// <summary>
    /// Description of this sub-agent chat
    /// </summary>
    [JsonPropertyName("agentDescription")]
    public string? AgentDescription { get; set; }

    /// <summary>
    /// Count of child sub-agent chats
    /// </summary>
    [JsonPropertyName("subAgentCount")]
    public int SubAgentCount { get; set; }

    /// <summary>
    /// Aggregated agentic loop statistics
    /// </summary>
    [JsonPropertyName("agenticStats")]
    public AgenticStatsDto? AgenticStats { get; set; }
}

/// <summary>
/// Aggregated statistics for entire agentic loop
/// </summary>
public class AgenticStatsDto
{
    /// <summary>
    /// These JSON names repeat the chat-level totals on ChatResponseDto; they are told apart only
    /// by sitting inside the nested agenticStats object.
    /// </summary>
    [JsonPropertyName("totalInputTokens")]
    public long TotalInputTokens { get; set; }

    [JsonPropertyName("totalOutputTokens")]
    public long TotalOutputTokens { get; set; }

    [JsonPropertyName("totalCacheWriteTokens")]
    public long TotalCacheWriteTokens { get; set; }

    [JsonPropertyName("totalCacheReadTokens")]
    public long TotalCacheReadTokens { get; set; }

    [JsonPropertyName("totalCost")]
    public double TotalCost { get; set; }

    /// <summary>
    /// Milliseconds are held as long, like the chat-level total, so long-running loops do not
    /// overflow an int.
    /// </summary>
    [JsonPropertyName("totalProcessingTimeMs")]
    public long TotalProcessingTimeMs { get; set; }

    /// <summary>
    /// totalMessageCount is distinct from the chat's own messageCount and is an int, while the
    /// token totals here are long.
    /// </summary>
    [JsonPropertyName("totalMessageCount")]
    public int TotalMessageCount { get; set; }
}
