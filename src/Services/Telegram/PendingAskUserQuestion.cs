namespace Code.Services.Telegram;

/// <summary>
/// An AskUserQuestion tool call waiting for the Telegram user's answer through inline buttons.
/// </summary>
public class PendingAskUserQuestion
{
    /// <summary>Id of the chat message holding the AskUserQuestion tool use.</summary>
    public int MessageId { get; set; }

    /// <summary>
    /// A long, since Telegram chat ids can exceed the int range; kept separate from ChatId.
    /// </summary>
    public long TelegramChatId { get; set; }

    public int ChatId { get; set; }

    /// <summary>Telegram message that carries the question keyboard.</summary>
    public int TelegramMessageId { get; set; }

    /// <summary>
    /// Order matters: SelectedOptions keys index this list, and their values index that question's
    /// Options. A HashSet counts each option once.
    /// </summary>
    public List<ParsedQuestion> Questions { get; set; } = new();

    /// <summary>Selected option indexes per question index.</summary>
    public Dictionary<int, HashSet<int>> SelectedOptions { get; set; } = new();
}

/// <summary>
/// A question read from the AskUserQuestion tool input.
/// </summary>
public class ParsedQuestion
{
    public string QuestionText { get; set; } = string.Empty;

    public string Header { get; set; } = string.Empty;

    public bool MultiSelect { get; set; }

    /// <summary>
    /// Get-only; options are added to the list created here.
    /// </summary>
    public List<ParsedOption> Options { get; } = new();
}

/// <summary>
/// An answer option of a <see cref="ParsedQuestion"/>.
/// </summary>
public class ParsedOption
{
    public string Label { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}
