using System.Text.Json.Serialization;

namespace Code.Data;

/// <summary>A git commit, optionally linked to the chat that made it (table "commits", see CommitMapping).</summary>
public class Commit
{
    public virtual int Id { get; set; }

    public virtual string Hash { get; set; } = string.Empty;

    public virtual string Message { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the time of construction in UTC when not set.
    /// </summary>
    public virtual DateTime Date { get; set; } = DateTime.UtcNow;

    /// <summary>"project" or "skills".</summary>
    public virtual string Repo { get; set; } = string.Empty;

    public virtual int? ChatId { get; set; }

    public virtual DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual string? BranchName { get; set; }

    // Not mapped: what ChatService.ReassignCommits works with while it ties commits to chats.
    public virtual string? Title { get; set; }
    public virtual string? AgentId { get; set; }
    public virtual string? AgentName { get; set; }
    public virtual int? MessageId { get; set; }
    public virtual string? Characteristic { get; set; }
    public virtual bool Integrated { get; set; }

    /// <summary>Chat of the commit (read-only side of column chatid; set <see cref="ChatId"/>).</summary>
    [JsonIgnore]
    public virtual Chat? Chat { get; set; }
}
