namespace Code.Services.Telegram;

/// <summary>
/// Tool calls of one chat shown in Telegram as a single message that is edited as the tools run.
/// </summary>
public class ChatToolBatch
{
    /// <summary>
    /// Get-only, so the batch keeps one list for its whole life; entries are added to it.
    /// </summary>
    public List<ToolCallEntry> Entries { get; } = new();

    /// <summary>Telegram message holding the batch, once sent.</summary>
    public int? EditMessageId { get; set; }

    public bool Finalized { get; set; }
}

/// <summary>
/// One tool call line of a <see cref="ChatToolBatch"/>.
/// </summary>
public class ToolCallEntry
{
    public string? ToolName { get; set; }

    /// <summary>
    /// Empty until set, never null.
    /// </summary>
    public string ToolUseId { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>"running", "done" or "error".</summary>
    public string Status { get; set; } = "running";
}
