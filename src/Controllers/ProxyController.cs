/*
 * Reports on the request proxy: whether it is running, on which port, and which requests it has
 * logged in ProxyDatabase. List endpoints pass their filter and paging values straight to the
 * database, then reshape each row into an anonymous JSON object with timestamps in round-trip ISO
 * 8601 form. The endpoints differ in how much of each record they expose. The log list carries
 * only counts, tokens and timing. Chat messages add error text, headers, bodies and the conversion
 * log. The single-log detail has error text, bodies and the conversion log but no headers.
 */
using Code.Services.Proxy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

[ApiController]
[Route("api/proxy")]
[Authorize]
public class ProxyController : ControllerBase
{
    private readonly ProxyDatabase _proxyDatabase;
    private readonly IProxyPortProvider _proxyPortProvider;

    public ProxyController(ProxyDatabase proxyDatabase, IProxyPortProvider proxyPortProvider)
    {
        _proxyDatabase = proxyDatabase;
        _proxyPortProvider = proxyPortProvider;
    }

    /// <summary>
    /// Get proxy status including the port it's running on
    /// </summary>
    [HttpGet("status")]
    public IActionResult GetProxyStatus()
    {
        // Running is inferred from the port alone: a port of 5000 gives isRunning true and port
        // 5000, while no port gives false and null.
        return Ok(new
        {
            isRunning = _proxyPortProvider.Port.HasValue,
            port = _proxyPortProvider.Port
        });
    }

    /// <summary>
    /// Get request logs with pagination and filtering
    /// </summary>
    [HttpGet("logs")]
    public IActionResult GetRequestLogs(
        [FromQuery] int? chatId = null,
        [FromQuery] string? model = null,
        [FromQuery] string? environmentName = null,
        [FromQuery] DateTime? from = null,
        [FromQuery] DateTime? to = null,
        [FromQuery] bool? errorsOnly = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // page defaults to 1 and pageSize to 50. Neither is range-checked here, so values such as
        // 0 or negative numbers reach the database unchanged.
        var logs = _proxyDatabase.GetRequestLogs(chatId, model, environmentName, from, to, errorsOnly, page, pageSize);
        return Ok(logs.Select(l => new
        {
            l.RequestId,
            timestamp = l.Timestamp.ToString("O"), // ISO 8601 for JavaScript Date parsing
            l.ChatId,
            l.EnvironmentName,
            l.Model,
            l.ProviderType,
            l.PromptTokens,
            l.CompletionTokens,
            l.TotalTokens,
            l.CacheReadTokens,
            l.CacheWriteTokens,
            l.DurationMs,
            l.IsStreaming,
            l.IsError,
            l.StatusCode,
            l.MessagesCount
        }));
    }

    /// <summary>
    /// Get token usage summary by chat
    /// </summary>
    [HttpGet("chats")]
    public IActionResult GetDistinctChats(
        [FromQuery] string? model = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Summarises usage per chat, optionally narrowed to one model. Each row includes first and
        // last request times, token totals including cache reads and writes, and whether any
        // request failed.
        var chats = _proxyDatabase.GetDistinctChats(model, page, pageSize);
        return Ok(chats.Select(c => new
        {
            c.ChatId,
            c.EnvironmentName,
            c.RequestCount,
            firstRequest = c.FirstRequest.ToString("O"), // ISO 8601 for JavaScript Date parsing
            lastRequest = c.LastRequest.ToString("O"),
            c.Model,
            c.TotalPromptTokens,
            c.TotalCompletionTokens,
            c.TotalCacheReadTokens,
            c.TotalCacheWriteTokens,
            c.HasErrors
        }));
    }

    /// <summary>
    /// Get all messages for a specific chat.
    /// </summary>
    [HttpGet("chats/{chatId}/messages")]
    public IActionResult GetChatMessages(
        int chatId,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        // Unlike the log list, each message here includes request and response headers and bodies,
        // so pages of this endpoint can be much larger.
        var messages = _proxyDatabase.GetChatMessages(chatId, page, pageSize);
        return Ok(messages.Select(m => new
        {
            m.RequestId,
            timestamp = m.Timestamp.ToString("O"), // ISO 8601 for JavaScript Date parsing
            m.ChatId,
            m.EnvironmentName,
            model = m.Model,
            m.ProviderType,
            m.PromptTokens,
            m.CompletionTokens,
            m.TotalTokens,
            m.CacheReadTokens,
            m.CacheWriteTokens,
            m.DurationMs,
            m.IsStreaming,
            m.IsError,
            m.StatusCode,
            m.ErrorMessage,
            m.ErrorDetails,
            m.MessagesCount,
            m.RequestHeaders,
            m.RequestBody,
            m.ResponseHeaders,
            m.ResponseBody,
            m.ConversionLog
        }));
    }

    /// <summary>
    /// Get a single request log with full details
    /// </summary>
    [HttpGet("logs/{requestId}")]
    public IActionResult GetRequestLogDetail(string requestId)
    {
        var log = _proxyDatabase.GetRequestLogDetail(requestId);
        // An unknown requestId returns a 404 with a translated error instead of an empty object.
        if (log == null)
        {
            return NotFound(new { error = "Request log not found".Translate() });
        }

        return Ok(new
        {
            log.RequestId,
            timestamp = log.Timestamp.ToString("O"), // ISO 8601 for JavaScript Date parsing
            log.ChatId,
            log.EnvironmentName,
            log.Model,
            log.ProviderType,
            log.PromptTokens,
            log.CompletionTokens,
            log.TotalTokens,
            log.CacheReadTokens,
            log.CacheWriteTokens,
            log.DurationMs,
            log.IsStreaming,
            log.IsError,
            log.StatusCode,
            log.ErrorMessage,
            log.ErrorDetails,
            log.MessagesCount,
            log.RequestBody,
            log.ResponseBody,
            log.ConversionLog
        });
    }
}
