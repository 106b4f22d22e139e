/*
 * Summary of one chat session for listing. It holds identity and timestamps, cumulative cost,
 * token and timing totals, message, prompt and commit counts, and an optional message list.
 * Sub-agent fields link a chat to a parent chat. A second set of totals keeps agentic usage apart
 * from the main totals.
 */
using System;
using System.Collections.Generic;
using Code.Data;

namespace Code.Models;

public class ChatListItem
{
    public int Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Environment { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    
    // Cost and usage statistics
    public double TotalCost { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public long TotalCacheWriteTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public long TotalProcessingTimeMs { get; set; }
    public long Prompts { get; set; }
    
    public int MessageCount { get; set; }

    public int Commits { get; set; }
    
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it without a check.
    /// </summary>
    public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

    // Sub-agent fields
    public int? ParentChatId { get; set; }
    public string? AgentId { get; set; }
    public string? AgentDescription { get; set; }
    public int SubAgentCount { get; set; }

    // Agentic cost breakdown
    public long AgenticInputTokens { get; set; }
    public long AgenticOutputTokens { get; set; }
    public long AgenticCacheWriteTokens { get; set; }
    public long AgenticCacheReadTokens { get; set; }
    public double AgenticTotalCost { get; set; }
    public long AgenticTotalProcessingTimeMs { get; set; }
    public int AgenticMessageCount { get; set; }
}
