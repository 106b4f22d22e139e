/*
 * Exposes the Telegram bot settings and status through TelegramService. The public config endpoint
 * masks the bot token, while raw-config returns full values for the settings form. Saving
 * recognizes a masked token and restores the stored one, so re-posting what GetConfig returned
 * does not overwrite the real token. Every failure is logged and returned as a 500 with a
 * translated message.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.Models;
using Code.Services;
using Code.Services.Telegram;
using GitignoreParserNet;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

[ApiController]
[Route("api/telegram")]
public class TelegramController : ControllerBase
{
    private readonly TelegramService _telegramService;
    private readonly ILogger<TelegramController> _logger;

    public TelegramController(
        TelegramService telegramService,
        ILogger<TelegramController> logger)
    {
        _telegramService = telegramService;
        _logger = logger;
    }

    /// <summary>
    /// Gets current Telegram bot configuration (token masked)
    /// </summary>
    [HttpGet("config")]
    public ActionResult<TelegramBotConfig> GetConfig()
    {
        try
        {
            var config = _telegramService.GetConfig();
            // Mask the token for security
            if (!string.IsNullOrEmpty(config.BotToken) && config.BotToken.Length > 5)
            {
                // A token longer than five characters is shown as "****" plus its last five; for
                // example, "abcdefgh12345" becomes "****12345". Tokens of five or fewer characters
                // are returned unmasked. A new object is built so the config the service returned
                // is not modified. Each property is copied by hand, so a new property must be
                // added here or it comes back with its default.
                config = new TelegramBotConfig
                {
                    Enabled = config.Enabled,
                    BotToken = "****" + config.BotToken.Substring(config.BotToken.Length - 5),
                    WebUrl = config.WebUrl,
                    AllowedUserIds = config.AllowedUserIds,
                    ShowToolCalls = config.ShowToolCalls,
                    ShowThinking = config.ShowThinking
                };
            }
            return Ok(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Telegram config");
            return StatusCode(500, new { error = "Failed to load Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Gets raw Telegram bot configuration with full values (for settings form)
    /// </summary>
    [HttpGet("raw-config")]
    public ActionResult<TelegramBotConfig> GetRawConfig()
    {
        try
        {
            return Ok(_telegramService.GetRawConfig());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get raw Telegram config");
            return StatusCode(500, new { error = "Failed to load Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Saves Telegram bot configuration and restarts polling
    /// </summary>
    [HttpPost("config")]
    public async Task<ActionResult> SaveConfig([FromBody] TelegramBotConfig config)
    {
        try
        {
            // If token is masked, keep existing token
            var existing = _telegramService.GetRawConfig();
            // The "****" prefix matches the mask produced by GetConfig. A null token fails the ==
            // true test and is passed on as null.
            if (config.BotToken?.StartsWith("****") == true)
            {
                config.BotToken = existing.BotToken;
            }

            // The incoming config, with its token possibly restored, goes to RestartAsync as is;
            // no other validation happens in this controller.
            await _telegramService.RestartAsync(config);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save Telegram config");
            return StatusCode(500, new { error = "Failed to save Telegram config".Translate() });
        }
    }

    /// <summary>
    /// Gets Telegram bot connection status
    /// </summary>
    [HttpGet("status")]
    public ActionResult<TelegramStatus> GetStatus()
    {
        try
        {
            return Ok(_telegramService.GetStatus());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Telegram status");
            return StatusCode(500, new { error = "Failed to get Telegram status".Translate() });
        }
    }
}
