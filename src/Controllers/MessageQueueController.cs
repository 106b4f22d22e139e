/*
 * Gives clients control over per-chat queues of pending messages: they can inspect a queue, clear
 * it, and edit, remove, pause or resume single entries. Queue data and changes go through
 * MessageQueueProcessingService, while whether a chat is currently being processed comes from
 * ClaudeCodeInstanceManager. Routes take a chatId for whole-queue operations and a queueId for
 * single entries. Every action wraps its work in a try/catch and answers either with success true
 * or with a 500 carrying success false and the exception's message.
 */
using Microsoft.AspNetCore.Mvc;
using Code.Services;
using Code.Services.ClaudeCode;
using Code.Helpers;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class MessageQueueController : ControllerBase
{
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly ILogger<MessageQueueController> _logger;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;

    public MessageQueueController(
        MessageQueueProcessingService messageQueueProcessingService,
        ClaudeCodeInstanceManager claudeCodeInstanceManager,
        ILogger<MessageQueueController> logger)
    {
        _messageQueueProcessingService = messageQueueProcessingService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _logger = logger;
    }

    [HttpGet("status/{chatId}")]
    public async Task<IActionResult> GetQueueStatus(int chatId)
    {
        try
        {
            // The count, the processing flag and the last message time come from three separate
            // calls rather than one read. They can therefore describe slightly different moments
            // if the queue changes between calls.
            var queuedCount = await _messageQueueProcessingService.GetQueuedMessageCountAsync(chatId);
            var isProcessing = _claudeCodeInstanceManager.IsProcessing(chatId);
            var lastMessageTime = await _messageQueueProcessingService.GetLastQueuedMessageTimeAsync(chatId);

            return Ok(new
            {
                success = true,
                queuedMessages = queuedCount,
                isProcessing = isProcessing,
                lastMessageTime = lastMessageTime
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to get queue status");
            // The raw exception message goes back to the client here and in every other catch
            // block in this controller. The client can distinguish failures by the success flag as
            // well as by the status code.
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpGet("queued/{chatId}")]
    public async Task<IActionResult> GetQueuedMessages(int chatId)
    {
        try
        {
            var messages = await _messageQueueProcessingService.GetQueuedMessagesAsync(chatId);
            return Ok(new
            {
                success = true,
                messages = messages
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to get queued messages");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpDelete("clear/{chatId}")]
    public async Task<IActionResult> ClearQueue(int chatId)
    {
        try
        {
            await _messageQueueProcessingService.ClearChatQueueAsync(chatId);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to clear queue");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPut("update/{queueId}")]
    public async Task<IActionResult> UpdateQueuedMessage(int queueId, [FromBody] UpdateQueuedMessageRequest request)
    {
        try
        {
            // Content is formatted before it is stored. The formatted text is echoed back so the
            // client can replace its copy with exactly what was saved.
            var formattedContent = SvelteHelpers.FormatMessageContent(request.Content);
            await _messageQueueProcessingService.UpdateQueuedMessageContentAsync(queueId, formattedContent);

            return Ok(new
            {
                success = true,
                content = formattedContent
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to update queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpDelete("remove/{queueId}")]
    public async Task<IActionResult> RemoveQueuedMessage(int queueId)
    {
        try
        {
            await _messageQueueProcessingService.RemoveQueuedMessageAsync(queueId);

            return Ok(new
            {
                success = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to remove queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }


    /// <summary>
    /// Pause and unpause both call ToggleMessagePauseAsync and differ only in the flag they pass:
    /// true here, false in UnpauseQueuedMessage.
    /// </summary>
    [HttpPut("pause/{queueId}")]
    public async Task<IActionResult> PauseQueuedMessage(int queueId)
    {
        try
        {
            await _messageQueueProcessingService.ToggleMessagePauseAsync(queueId, true);

            return Ok(new
            {
                success = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to pause queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    [HttpPut("unpause/{queueId}")]
    public async Task<IActionResult> UnpauseQueuedMessage(int queueId)
    {
        try
        {
            await _messageQueueProcessingService.ToggleMessagePauseAsync(queueId, false);

            return Ok(new
            {
                success = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex, "Failed to unpause queued message");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }
}

public class UpdateQueuedMessageRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body without Content still reaches FormatMessageContent
    /// with a non-null value.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}
