namespace Code.Services;

/// <summary>
/// Counts of a subagent chat import (SubagentImportService.RunImportAsync).
/// </summary>
public class ImportResult
{
    public int TotalFilesScanned { get; set; }

    public int SkippedFiles { get; set; }

    public int Created { get; set; }

    public int AlreadyExists { get; set; }

    public int ParentNotFound { get; set; }

    public int Errors { get; set; }

    /// <summary>
    /// Summed across all imported files, hence long rather than int.
    /// </summary>
    public long TotalMessagesImported { get; set; }

    /// <summary>True when the import stopped at its maximum count.</summary>
    public bool LimitedByMax { get; set; }
}

/// <summary>
/// Progress of a subagent chat import, reported after each created chat.
/// </summary>
public class ImportProgress
{
    public int CurrentFile { get; set; }

    public int TotalFiles { get; set; }

    public int Created { get; set; }

    /// <summary>
    /// Defaults to empty, so readers of progress never get null.
    /// </summary>
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// What the first line of a Claude Code agent-*.jsonl log says, with the file's message and token totals.
/// </summary>
public class AgentFileHeader
{
    /// <summary>Session id of the parent chat.</summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// Header strings are null when the first line of the log lacks the field.
    /// </summary>
    public string? AgentId { get; set; }

    public string? Slug { get; set; }

    public string? Timestamp { get; set; }

    public DateTime FileCreationTimeUtc { get; set; }

    public int MessageCount { get; set; }

    /// <summary>
    /// Token totals are sums over every message in the log, so they use long.
    /// </summary>
    public long TotalInputTokens { get; set; }

    public long TotalOutputTokens { get; set; }

    public long TotalCacheWriteTokens { get; set; }

    public long TotalCacheReadTokens { get; set; }
}

/// <summary>
/// The agent-*.meta.json file beside an agent log.
/// </summary>
public class AgentFileMeta
{
    public string? AgentType { get; set; }

    public string? Description { get; set; }

    public string? ToolUseId { get; set; }
}
