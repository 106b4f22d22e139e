using Code.Services.Proxy.Models;

namespace Code.Services.Proxy;

/// <summary>
/// Records the token and timing figures of each proxied request in the program's log.
/// </summary>
public class ProxyStatsService : IProxyStatsService
{
    private readonly ILogger<ProxyStatsService> _logger;

    public ProxyStatsService(ILogger<ProxyStatsService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Only writes a log entry and keeps nothing, so the returned task is always already complete.
    /// </summary>
    public Task RecordRequestStatsAsync(ProxyRequestLog log)
    {
        // Named placeholders keep each figure as a separate structured log field rather than only
        // as text.
        _logger.LogInformation(
            "Proxy request {RequestId} (chat {ChatId}, {Model}, {ProviderType}): {PromptTokens} in, {CompletionTokens} out, " +
            "{CacheReadTokens} cache read, {CacheWriteTokens} cache write, {DurationMs} ms, status {StatusCode}",
            log.RequestId, log.ChatId, log.Model, log.ProviderType, log.PromptTokens, log.CompletionTokens,
            log.CacheReadTokens, log.CacheWriteTokens, log.DurationMs, log.StatusCode);
        return Task.CompletedTask;
    }
}
