namespace Code.Services.Telegram;

/// <summary>
/// Root of telegram.yml (key "telegram").
/// </summary>
public class TelegramYml
{
    /// <summary>
    /// Null when telegram.yml has no "telegram" key.
    /// </summary>
    public TelegramBotConfig? Telegram { get; set; }
}

/// <summary>
/// Telegram bot settings kept in telegram.yml. BotToken may name an environment variable as "$NAME".
/// </summary>
public class TelegramBotConfig
{
    /// <summary>
    /// False unless telegram.yml sets it.
    /// </summary>
    public bool Enabled { get; set; }

    public string? BotToken { get; set; }

    /// <summary>Base URL of the web UI, used for chat links sent to Telegram.</summary>
    public string? WebUrl { get; set; }

    /// <summary>Telegram user ids allowed to use the bot; empty means the bot is not configured for anyone.</summary>
    public List<string> AllowedUserIds { get; set; } = new();

    public bool ShowToolCalls { get; set; }

    public bool ShowThinking { get; set; }
}

/// <summary>
/// Connection state of the Telegram bot (GET api/telegram/status).
/// </summary>
public class TelegramStatus
{
    public bool Enabled { get; set; }

    public bool Connected { get; set; }

    public string? BotUsername { get; set; }

    public string? Error { get; set; }
}
