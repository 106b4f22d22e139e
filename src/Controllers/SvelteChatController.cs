/*
 * Lets the chat front end edit or remove messages waiting in a chat's queue and stop the Claude
 * Code instance for a chat. Each action is followed by a broadcast through EventBroadcastService
 * so that subscribed clients refresh. The queue endpoints resolve the queue item to find its
 * ChatId, then reread that chat's full queue and broadcast the whole list. Failures are logged and
 * returned as a 500 with a translated error.
 */
using System.Text.Json;
using Code.Data.NHibernate;
using Code.Helpers;
using Code.Services;
using Code.Services.ClaudeCode;
using GitignoreParserNet;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class SvelteChatController : ControllerBase
{
    private readonly ClaudeCodeInstanceManager _claudeCodeInstanceManager;
    private readonly EventBroadcastService _eventBroadcastService;
    private readonly ILogger<SvelteChatController> _logger;
    private readonly MessageQueueProcessingService _messageQueueProcessingService;

    public SvelteChatController(
        EventBroadcastService eventBroadcastService,
        MessageQueueProcessingService messageQueueProcessingService,
        ClaudeCodeInstanceManager claudeCodeInstanceManager,
        ILogger<SvelteChatController> logger)
    {
        _eventBroadcastService = eventBroadcastService;
        _messageQueueProcessingService = messageQueueProcessingService;
        _claudeCodeInstanceManager = claudeCodeInstanceManager;
        _logger = logger;
    }

    /// <summary>
    /// The content is formatted and saved before the item is looked up, so an unknown id reaches
    /// UpdateQueuedMessageContentAsync first; the 404 below is returned only if that call completes
    /// normally.
    /// </summary>
    [HttpPut("queued-message/{queueId}")]
    public async Task<IActionResult> UpdateQueuedMessage(int queueId, [FromBody] SvelteUpdateQueuedMessageRequest request)
    {
        try
        {
            // Format message content before saving
            var processedContent = SvelteHelpers.FormatMessageContent(request.Content);

            // Update the queued message
            await _messageQueueProcessingService.UpdateQueuedMessageContentAsync(queueId, processedContent);

            // Get the updated queue item to know which chat it belongs to
            var queueItem = await _messageQueueProcessingService.GetQueuedMessageByIdAsync(queueId);
            // The lookup supplies the ChatId that the broadcast needs.
            if (queueItem == null)
                return NotFound(new { success = false, error = "Queued message not found".Translate() });

            // Broadcast queued messages update to chat subscribers
            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(queueItem.ChatId);
            // The whole refreshed queue for the chat is sent, not just the edited entry, so
            // clients can replace their list outright.
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, queuedMessages);

            return Ok(new { success = true, message = "Queued message updated successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update queued message via Svelte API");
            return StatusCode(500, new { success = false, error = "Failed to update queued message".Translate() });
        }
    }

    [HttpDelete("queued-message/{queueId}")]
    public async Task<IActionResult> RemoveQueuedMessage(int queueId)
    {
        try
        {
            // Get the queue item first to know which chat it belongs to
            var queueItem = await _messageQueueProcessingService.GetQueuedMessageByIdAsync(queueId);
            // The lookup must come before removal, because once the item is deleted its ChatId can
            // no longer be read.
            if (queueItem == null)
                return NotFound(new { success = false, error = "Queued message not found".Translate() });

            // Remove the queued message
            await _messageQueueProcessingService.RemoveQueuedMessageAsync(queueId);

            // Broadcast queued messages update to chat subscribers
            var queuedMessages = await _messageQueueProcessingService.GetQueuedMessagesAsync(queueItem.ChatId);
            // Both the list and the count are reread after removal, so they already exclude the
            // deleted item.
            await _eventBroadcastService.BroadcastQueuedMessagesUpdateAsync(queueItem.ChatId, queuedMessages);

            // Also broadcast queue count update
            var queueCount = await _messageQueueProcessingService.GetQueuedMessageCountAsync(queueItem.ChatId);
            // Unlike the update endpoint, removal also broadcasts the new queue count, because the
            // number of queued messages changes.
            await _eventBroadcastService.BroadcastQueueStatusUpdateAsync(queueItem.ChatId, queueCount, false);

            return Ok(new { success = true, message = "Queued message removed successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove queued message via Svelte API");
            return StatusCode(500, new { success = false, error = "Failed to remove queued message".Translate() });
        }
    }

    /// <summary>
    /// The instance is stopped before the forced processing-state broadcast, so if
    /// StopInstanceAsync throws, clients receive no state change and the caller gets a 500.
    /// </summary>
    [HttpPost("stop/{chatId}")]
    public async Task<IActionResult> StopProcessing(int chatId)
    {
        try
        {
            _logger.LogInformation("Stop processing requested for chat {ChatId}", chatId);

            // Stop the Claude Code instance
            await _claudeCodeInstanceManager.StopInstanceAsync(chatId);

            // Broadcast the stop event to all clients
            await _eventBroadcastService.BroadcastProcessingStateForcedUpdateAsync(chatId, false);

            return Ok(new { success = true, message = "Claude Code instance stopped successfully".Translate() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop processing for chat {ChatId}", chatId);
            return StatusCode(500, new { success = false, error = "Failed to stop processing".Translate() });
        }
    }

}

public class SvelteUpdateQueuedMessageRequest
{
    /// <summary>
    /// Defaults to empty when the property is absent from the JSON body.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}
