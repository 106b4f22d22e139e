/*
 * Row shapes stored by TelegramDatabase: one links a Telegram chat to a CyririoChatId with an
 * optional reply message id, and the other keeps a Telegram user's active chat and selected skill.
 */
namespace Code.Services.Telegram;

public class TelegramChatMapping
{
    public int Id { get; set; }
    public long TelegramChatId { get; set; }
    public int CyririoChatId { get; set; }
    public int? ReplyMessageId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public class TelegramUserSession
{
    public int Id { get; set; }
    public long TelegramUserId { get; set; }
    public int ActiveChatId { get; set; }
    public string SelectedSkill { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
