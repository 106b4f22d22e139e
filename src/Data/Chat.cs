using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>
/// A conversation with Claude Code (table "chats", see ChatMapping).
/// Every public member is virtual so that NHibernate can proxy the entity.
/// </summary>
public class Chat
{
    public virtual int Id { get; set; }

    /// <summary>Claude Code session id; null until the CLI reports one.</summary>
    public virtual string? SessionId { get; set; }

    public virtual string Title { get; set; } = string.Empty;

    /// <summary>
    /// Both timestamps default to UTC now at construction; loading a row from the database
    /// overwrites them.
    /// </summary>
    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Cached totals of the chat's own messages (costs in dollars, double precision)
    public virtual double TotalCost { get; set; }
    public virtual double TotalInputCost { get; set; }
    public virtual double TotalOutputCost { get; set; }
    public virtual double TotalCacheWriteCost { get; set; }
    public virtual double TotalCacheReadCost { get; set; }

    // bigint columns (SchemaUpdateHelper.MigrateChatColumnsToBigintAsync)
    public virtual long TotalInputTokens { get; set; }
    public virtual long TotalOutputTokens { get; set; }
    public virtual long TotalCacheWriteTokens { get; set; }
    public virtual long TotalCacheReadTokens { get; set; }
    public virtual long TotalProcessingTimeMs { get; set; }
    public virtual long Prompts { get; set; }

    public virtual int MessageCount { get; set; }

    /// <summary>Number of commits linked to this chat (the commits themselves are in <see cref="CommitsList"/>).</summary>
    public virtual int Commits { get; set; }

    // Agentic loop totals: the sums over this chat's sub-agent chats
    public virtual long AgenticInputTokens { get; set; }
    public virtual long AgenticOutputTokens { get; set; }
    public virtual long AgenticCacheWriteTokens { get; set; }
    public virtual long AgenticCacheReadTokens { get; set; }
    public virtual double AgenticTotalCost { get; set; }
    public virtual double AgenticTotalInputCost { get; set; }
    public virtual double AgenticTotalOutputCost { get; set; }
    public virtual double AgenticTotalCacheWriteCost { get; set; }
    public virtual double AgenticTotalCacheReadCost { get; set; }
    public virtual long AgenticTotalProcessingTimeMs { get; set; }
    public virtual int AgenticMessageCount { get; set; }

    public virtual string? SystemPrompt { get; set; }

    /// <summary>Name of the environment the chat runs in.</summary>
    public virtual string? Environment { get; set; }

    /// <summary>
    /// Both collections start empty, so a new chat can be added to without a null check.
    /// </summary>
    public virtual IList<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

    public virtual IList<Commit> CommitsList { get; set; } = new List<Commit>();

    /// <summary>Parent chat of a sub-agent chat. This is the writable side of column parentchatid.</summary>
    [JsonIgnore]
    public virtual Chat? ParentChat { get; set; }

    /// <summary>
    /// Read-only mapping of column parentchatid (insert/update false in ChatMapping):
    /// to persist a parent link, set <see cref="ParentChat"/>.
    /// </summary>
    public virtual int? ParentChatId { get; set; }

    public virtual string? AgentId { get; set; }

    public virtual string? AgentDescription { get; set; }
}
