/*
 * Serves the hooks configuration and the exchange of answers to AskUserQuestion prompts. Config
 * reads, saves and reloads pass straight to HooksService. GetPendingQuestion returns the session
 * id and input of the latest AskUserQuestion tool-use message in a chat. SubmitQuestionAnswer
 * writes the client's answers as indented JSON to a per-session file under ProjectRoot/temp.
 * Errors are logged and returned as 500 with a translated generic message, not the exception text.
 */
using Microsoft.AspNetCore.Mvc;
using Code.Services;
using Code.Models;

namespace Code.Controllers;

[ApiController]
[Route("api/hooks")]
public class HooksController : ControllerBase
{
    private readonly HooksService _hooksService;
    private readonly ILogger<HooksController> _logger;
    /// <summary>
    /// Read only for ProjectRoot, the base of the answers directory.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ChatService _chatService;

    public HooksController(
        HooksService hooksService,
        ILogger<HooksController> logger,
        IConfiguration configuration,
        ChatService chatService)
    {
        _hooksService = hooksService;
        _logger = logger;
        _configuration = configuration;
        _chatService = chatService;
    }

    /// <summary>
    /// Get current hooks configuration
    /// </summary>
    [HttpGet("config")]
    public ActionResult<HooksConfig> GetConfig()
    {
        try
        {
            var config = _hooksService.GetConfig();
            return Ok(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading hooks config");
            return StatusCode(500, new { error = "Failed to load configuration".Translate() });
        }
    }

    /// <summary>
    /// Save hooks configuration
    /// </summary>
    [HttpPost("config")]
    public async Task<ActionResult> SaveConfig([FromBody] HooksConfig config)
    {
        try
        {
            _logger.LogInformation("SaveConfig called");
            // A null config is rejected before anything is saved.
            if (config == null)
            {
                _logger.LogWarning("Config is null");
                return BadRequest(new { error = "Configuration cannot be null".Translate() });
            }

            await _hooksService.SaveConfigAsync(config);

            _logger.LogInformation("Hooks configuration saved successfully");
            return Ok(new { message = "Configuration saved successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving hooks config");
            return StatusCode(500, new { error = "Failed to save configuration".Translate() });
        }
    }

    /// <summary>
    /// Force reload configuration from file
    /// </summary>
    [HttpPost("config/reload")]
    public async Task<ActionResult> ReloadConfig()
    {
        try
        {
            await _hooksService.ReloadConfigAsync();
            _logger.LogInformation("Hooks configuration reloaded");
            return Ok(new { message = "Configuration reloaded".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading hooks config");
            return StatusCode(500, new { error = "Failed to reload configuration".Translate() });
        }
    }

    /// <summary>
    /// Submit answers to questions from PreToolUse hook (AskUserQuestion)
    /// </summary>
    [HttpPost("answer-question")]
    public async Task<ActionResult> SubmitQuestionAnswer([FromBody] QuestionAnswerRequest request)
    {
        try
        {
            // SessionId and Answers are both required. An empty Answers dictionary passes; only
            // null is rejected.
            if (request == null || string.IsNullOrEmpty(request.SessionId) || request.Answers == null)
            {
                return BadRequest(new { error = "Invalid request".Translate() });
            }

            _logger.LogInformation("Submitting question answers for session {SessionId}", request.SessionId);

            // Save answers to temp file that hook can read
            var rootFolder = _configuration.GetValue<string>("ProjectRoot");
            // Without ProjectRoot there is no place to write the file, so this returns 500 rather
            // than 400.
            if (string.IsNullOrEmpty(rootFolder))
            {
                return StatusCode(500, new { error = "Project root not configured".Translate() });
            }

            var tempDir = Path.Combine(rootFolder, "temp");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // Trailing separators are trimmed so the string matches what Path.GetDirectoryName
            // returns for a file directly inside temp.
            var tempDirFull = Path.GetFullPath(tempDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var deferredAnswersPath = Path.GetFullPath(Path.Combine(tempDirFull, $"deferred-answers-{request.SessionId}.json"));
            // The session id becomes part of the file name, so the resolved file must sit directly
            // in temp. Example: SessionId "a/b" resolves to temp/deferred-answers-a/b.json, whose
            // directory is temp/deferred-answers-a, so the request is rejected with 400.
            if (!string.Equals(Path.GetDirectoryName(deferredAnswersPath), tempDirFull, StringComparison.Ordinal))
            {
                return BadRequest(new { error = "Invalid request".Translate() });
            }
            var answersJson = Newtonsoft.Json.JsonConvert.SerializeObject(request.Answers, Newtonsoft.Json.Formatting.Indented);
            // WriteAllTextAsync replaces any earlier answers file for the same session.
            await System.IO.File.WriteAllTextAsync(deferredAnswersPath, answersJson);

            _logger.LogInformation("Question answers saved for session {SessionId} to {Path}",
                request.SessionId, deferredAnswersPath);

            return Ok(new { message = "Answers submitted successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting question answers");
            return StatusCode(500, new { error = "Failed to submit answers".Translate() });
        }
    }

    /// <summary>
    /// Get pending question from chat messages
    /// </summary>
    [HttpGet("pending-question/{chatId}")]
    public ActionResult GetPendingQuestion(int chatId)
    {
        try
        {
            // Messages of type toolUse are scanned newest first by Id. Content that is not
            // ToolUseContent becomes null and is skipped. The latest AskUserQuestion message is
            // returned whether or not it was already answered; nothing here checks for answers.
            var chat = _chatService.GetChatWithMessages(chatId);
            if (chat == null)
            {
                return NotFound(new { error = "Chat not found".Translate() });
            }

            // Find last AskUserQuestion ToolUse
            var lastQuestionMessage = chat.Messages
                .Where(m => m.MessageType == "toolUse")
                .OrderByDescending(m => m.Id)
                .Select(m => new { Message = m, Content = m.Content as Code.Data.ToolUseContent })
                .FirstOrDefault(x => x.Content?.Name == "AskUserQuestion");

            if (lastQuestionMessage == null)
            {
                return NotFound(new { error = "No pending question found".Translate() });
            }

            // Content is non-null here because the filter matched its Name; Input is returned as
            // stored.
            return Ok(new
            {
                messageId = lastQuestionMessage.Message.Id,
                sessionId = lastQuestionMessage.Message.SessionId,
                questions = lastQuestionMessage.Content.Input
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading pending question");
            return StatusCode(500, new { error = "Failed to load pending question".Translate() });
        }
    }
}

/// <summary>
/// Bound from the answer-question body; the handler still checks both members for null.
/// </summary>
public class QuestionAnswerRequest
{
    public required string SessionId { get; set; }
    public required Dictionary<string, string> Answers { get; set; } // questionIndex -> answer
}

public class DeferredQuestionData
{
    public required string SessionId { get; set; }
    public required Dictionary<string, object> Questions { get; set; }
    public required Dictionary<string, string> Answers { get; set; }
    public DateTime CreatedAt { get; set; }
}
